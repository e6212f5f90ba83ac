// Stand-in for the setup host's interface assembly: the types that the plug-in imports from the
// namespace IRockwellSetup, with only the members that src/ calls or implements. The real host
// can't be had here; stubs/SetupHost implements these to start the plug-in.
namespace IRockwellSetup
{
    public enum InstallUIMode
    {
        FullInteraction,
        Basic
    }

    public enum UnattendedParamType
    {
        SECL_Option
    }

    public interface IRockwellSetupStage
    {
        bool IsStage_Initialize();
        bool IsStage_PreConfigureFeatures();
        bool IsStage_PreInstall();
        bool IsStage_PreRepair();
        bool IsStage_PreUninstall();
        bool IsStage_PostInstall();
    }

    public interface IRockwellSetupCallback
    {
        InstallUIMode GetInstallUIMode();
        bool IsRecordMode();
        bool IsPlaybackMode();
        void WriteToLog(string message, params object[] args);
    }

    public interface IInstallPage
    {
        bool OnNext();
        bool ShouldSkip();
        void SetInstallState();
        void Reload();
        bool ShouldReload();
        void ReloadRequired();
    }

    public interface IRockwellSetupProduct
    {
        bool GetPluginParameter(string name, UnattendedParamType type, ref string value, bool optional);
        string GetProductCode();
        int GetMajorRevision();
        int GetMinorRevision();
        void AddPluginPage(IInstallPage page);
    }
}
