// Stand-in for the interop assembly of the RatingUtils COM component (ProgID "RatingUtils.Utils"),
// which only Windows has: the interface holds only the members the RatingUtilsControllers call.
// COM activation does not exist under Mono, so nothing here reaches an implementation.
namespace RatingUtilsLib
{
    public interface Utils
    {
        bool CheckTrustedSites();
        bool CheckInternetSettings();
        void PutValueIntoRegistry(string hive, string key, string value, string data);
        void GetValueFromRegistry2(string hive, string key, string value);
        string RegistryValue { get; }
        void DoDeleteFile(string fileName);
        void ExportTextToFile(string fileName, string text);
        string FileExists { get; set; }
        string LoadFile { get; set; }
        void RunExe(string fileName, string parameters);
        string GetFileVersion(string fileOrProduct);
        bool CheckRealtime();
        bool CheckIntegration();
    }
}
