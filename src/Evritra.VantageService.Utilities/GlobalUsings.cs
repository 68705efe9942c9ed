// Files that write LogUtil.Logger and FileSystemUtil.SystemSecureFolder with only
// `using Evritra.VantageService.Utilities;` reach those namespaces through these aliases.
global using LogUtil = Evritra.VantageService.Utilities.LogUtil;
global using FileSystemUtil = Evritra.VantageService.Utilities.FileSystemUtil;
