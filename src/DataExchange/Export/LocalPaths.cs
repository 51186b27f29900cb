using System;
using System.IO;
using System.Configuration;
using System.Windows.Forms;

namespace Quaretix.InShop.DataExchange
{
  /// <summary>
  /// Resolves the log, temp, cache and config directories for either single-user or multi-user
  /// mode, and creates the log and cache directories when they are missing.
  /// </summary>
  public class LocalPaths
  {   
    public string CommonAppData { get; private set; }
    public string LocalUserData { get; private set; }
    public string LogDir { get; private set; }
    public string TempRootDir { get; private set; }
    public string CacheRootDir { get; private set; }
    public string ConfigRootDir { get; private set; }
    /// <summary>
    /// Caches the mode decision for the whole process; null means it has not been resolved yet.
    /// </summary>
    private static bool? _isMultiUserMode;
    public static bool MultiUserMode
    {
      get
      {
        return getIsMultiUserMode();
      }
    }

    /// <summary>
    /// Picks the mode from the command line or the .config file through MultiUserMode.
    /// </summary>
    public LocalPaths() : this(MultiUserMode)
    {
    }

    public LocalPaths(bool multiUser)
    {
      // bud jsou bezici v noveme /AppData/Roaming
      // nebo driv v /AppDatacommom a /AppData/Local 
      string appData = Application.CommonAppDataPath;
            // If the common data directory exists but has no demodata subfolder, the whole
            // directory is deleted recursively, and any exception is ignored.
            if (Directory.Exists(appData))
            {
                try
                {
                    string testPath = Path.Combine(appData, "demodata");
                    if (!Directory.Exists(testPath))
                        Directory.Delete(appData, true);
                }catch(Exception e) { }
            };

      // Drops the last path segment so paths sit one level above the per-build folder, e.g.
      // C:\Data\App\X becomes C:\Data\App.
      CommonAppData = appData.Substring(0, appData.LastIndexOf(Path.DirectorySeparatorChar));

      string localUserData = Application.LocalUserAppDataPath;
      LocalUserData = localUserData.Substring(0, localUserData.LastIndexOf(Path.DirectorySeparatorChar));

      if (!multiUser) {
        LogDir = System.IO.Path.Combine(CommonAppData, "Logs");
        TempRootDir = System.IO.Path.GetTempPath();
        CacheRootDir = TempRootDir;
        // In single-user mode config lives beside the install, e.g. exe in C:\App\bin gives
        // C:\App\bin\config.
        ConfigRootDir = System.IO.Path.Combine(GetRoot(), @"bin\config");
      }
      else {
        LogDir = System.IO.Path.Combine(LocalUserData, "Logs");
        TempRootDir = System.IO.Path.Combine(LocalUserData, "Temp");
        CacheRootDir = TempRootDir;
        ConfigRootDir = LocalUserData;
      }

      // The temp directory is created only because the cache points to the same path; config
      // directories are never created here.
      if (!Directory.Exists(LogDir))
          Directory.CreateDirectory(LogDir);
      if (!Directory.Exists(CacheRootDir))
          Directory.CreateDirectory(CacheRootDir);
    }

    /// <summary>
    /// Returns the parent of the executable's folder as a full path, with the ".." resolved.
    /// </summary>
    public static string GetRoot() {
      string exePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), @"..");
      exePath = Path.GetFullPath(exePath);
      return exePath;
    }

    #region pomocne funkce
    
    /// <summary>
    /// The command line wins over the config setting, and the result is cached after the first
    /// call, so later changes to either have no effect.
    /// </summary>
    private static bool getIsMultiUserMode() 
    {
      
      if (_isMultiUserMode != null)
      {
        return (bool)_isMultiUserMode;
      }

      bool isMultiUser = false;
      
      // a) pokud je spusteno s paramertem "/runmode=multiuser" nebo "/runmode=singleuser", pouzijem tohle, jinak
      string runmode = GetAppParam("runmode");
      if (!string.IsNullOrEmpty(runmode)) {
        runmode = runmode.ToLower();
        if (runmode == "multiuser" || runmode == "multi-user") {
          isMultiUser = true;
          _isMultiUserMode = isMultiUser;
          return isMultiUser;
        }
        else if (runmode == "singleuser" || runmode == "single-user") {
          isMultiUser = false;
          _isMultiUserMode = isMultiUser;
          return isMultiUser;
        }
      }
      
      // b) pokud je v .config nastaveno <add key="AppRunMode" value="multiuser" />, kde value je multiuser/multi-user nebo singleuser/single-user
      object value = ConfigurationManager.AppSettings["AppRunMode"];
      // A missing or unrecognised AppRunMode value leaves the default, single-user.
      if (value != null) {
        runmode = value.ToString().ToLower();
        if (runmode == "multiuser" || runmode == "multi-user") isMultiUser = true;
        else if (runmode == "singleuser" || runmode == "single-user") isMultiUser = false;
      }
      // c) jinak vychozi - singleuser
      
      _isMultiUserMode = isMultiUser;
      return isMultiUser;
    }
    
    /// <summary>
    /// Returns the value of /name=value, -name=value or name=value, or the name itself for a bare
    /// flag; the name match ignores case.
    /// </summary>
    private static string GetAppParam(string aName) {
      if (Environment.GetCommandLineArgs() == null) return null;

      foreach (string param in Environment.GetCommandLineArgs()) {
        
        if (param.Contains("=")) { // /name=value
          string[] pair = param.Split('=');
          string name = pair[0].TrimStart('/', '-');
          // With more than one '=', only the text between the first and second '=' is returned.
          string value = pair[1];
          if (name.ToLower() == aName.ToLower()) return value;
        }
        else { // /name
          if (param.StartsWith("/")) { // Windows stylish
            // A bare "/runmode" returns "runmode", which matches neither mode, so the config file
            // then decides.
            if (param.ToLower() == "/" + aName.ToLower()) return aName;
          } else if (param.StartsWith("-")) { // Unix stylish
            if (param.ToLower() == "-" + aName.ToLower()) return aName;
          } else { // just name
            if (param.ToLower() == aName.ToLower()) return aName;
          }
        }
      }
      
      return null;
    }
    #endregion

  }
}
