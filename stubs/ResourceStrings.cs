// Stand-in for the program's hidden string table. It decodes nothing: each id gives an opaque
// token made from the id alone, in GUID form, e.g. 8304 gives 00002070-0000-0000-0000-000000000000.
using System;

internal static class ResourceStrings
{
	public static string Get(int id)
	{
		return new Guid(id, 0, 0, new byte[8]).ToString();
	}
}
