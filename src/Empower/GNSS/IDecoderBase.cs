namespace Brimeto.Empower.GNSS {
    /// <summary>
    /// Marks a protocol decoder; nothing calls through it, so it declares no member.
    /// </summary>
    public interface IDecoderBase {
    }
}
