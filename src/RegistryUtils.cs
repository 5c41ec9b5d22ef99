/*
 * Reads and writes string values directly under the HKEY_CURRENT_USER root, naming each value by
 * joining a fixed prefix, the app name and the key; no subkey is opened.
 */
using Microsoft.Win32;

namespace Licensing 
{
  public class RegistryUtils
  {
    private string AppName { get; set; }
    private static readonly string compPath = "Software/lanvaria/";
    public RegistryUtils()
    {
    }

    public RegistryUtils(string appName) 
    {
      this.AppName = appName;
    }

    public virtual string GetHKCUValue(string key)
    {
      RegistryKey regkey = Registry.CurrentUser;
      // With the parameterless constructor AppName is null, which string concatenation treats as
      // empty. A missing or non-string value returns null.
      object valobj = regkey.GetValue(compPath + AppName + key);
      if (valobj is string)
        return (string)valobj;
      return null;
    }

    public virtual void SetHKCUValue(string key, string value)
    {
      RegistryKey regkey = Registry.CurrentUser;
      regkey.SetValue(compPath + AppName + key, value);
    }
  }
}
