namespace Brimeto.LocationService.Svc.WinDesk
{
    /// <summary>
    /// Location driver API results: 0 error, 1 success, 2 no change (session already open).
    /// </summary>
    public static class GNSSAPIMgr
    {
        public static class EResult
        {
            public static bool Success(int status)
            {
                return status == 1 || status == 2;
            }
        }
    }
}
