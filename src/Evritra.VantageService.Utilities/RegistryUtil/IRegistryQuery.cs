using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    // Keys are written as "HKLM\SOFTWARE\..."; is64BitView chooses the 64-bit view, else the 32-bit one.
    public interface IRegistryQuery
    {
        Dictionary<string, string> QueryAll(string key, bool is64BitView);

        void WriteValue(string key, string name, string value, bool is64BitView, RegistryValueType type);

        void DeleteValue(string key, string name, bool is64BitView);
    }
}
