// Stand-in for the Windows Media Player interop types (WMPLib): only the members WMPControl uses.
namespace WMPLib
{
    public interface IWMPSettings
    {
        void setMode(string mode, bool value);

        int playCount { get; set; }

        int volume { get; set; }

        bool mute { get; set; }
    }

    public interface IWMPControls
    {
        void stop();
    }

    public interface IWMPErrorItem
    {
        int errorCode { get; }
    }

    public interface IWMPMedia2
    {
        IWMPErrorItem Error { get; }

        string sourceURL { get; }
    }
}
