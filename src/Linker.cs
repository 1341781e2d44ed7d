/*
 * Redirects assembly loading for names beginning with "DormeNex.SDS2." to a chosen bin directory.
 * Link records that directory once and hooks AppDomain.AssemblyResolve. The handler forwards each
 * request, with a silent logger, to LinkerAssemblyResolve, which maps the simple name to
 * <dir>\<name>.dll, loads it with LoadFrom and caches it per name. Link must run before such
 * assemblies are needed, and a second call throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DormeNex.SDS2
{
  public class Linker
  {
    #region Installation
    /// <summary>
    /// Null until Link succeeds; being non-null both blocks a second Link call and supplies the
    /// directory the resolve handler reads.
    /// </summary>
    private static string binary_installation;
    public static bool Link(MajorVersion major, int minor = 0)
    {
      return Link((int)major, minor);
    }
    /// <summary>
    /// Takes the directory two levels above the executing assembly and adds "bin". For example, an
    /// assembly in C:\App\lib\net48 gives C:\App\bin. Neither major nor minor enters the path.
    /// </summary>
    public static bool Link(int major, int minor = 0)
    {
      var executing = Assembly.GetExecutingAssembly();
      var executing_directory = Path.GetDirectoryName(executing.Location);
      var root_directory = Directory.GetParent(executing_directory).Parent;
      var bin_path = Path.Combine(root_directory.FullName, "bin");
      return Link(bin_path);
    }

    public static bool Link(string path)
    {
      if (binary_installation is object)
        throw new LinkerException("Cannot call DormeNex.SDS2.Linker.Link multiple times.");

      // The directory is checked before the handler is subscribed, so a missing path throws
      // without hooking the AppDomain or setting the field.
      if (!Directory.Exists(path))
        throw new LinkerException(string.Format("Cannot find installation path {0}", path));

      System.AppDomain.CurrentDomain.AssemblyResolve += SDS2_AssemblyResolve;

      binary_installation = path;
      return true;
    }

    public static bool IsValidInstallation(string path)
    {
      return true;
    }

    /// <summary>
    /// Fires for every failed resolution in the AppDomain, not only for these assemblies.
    /// </summary>
    static Assembly SDS2_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      return LinkerAssemblyResolve.SDS2_AssemblyResolve(new NoLogger(), binary_installation, args);
    }

    #endregion
  }

  /// <summary>
  /// Discards all output, so resolution runs without any logging.
  /// </summary>
  class NoLogger : IDebugLogger
  {
    public void Log(string message)
    {
    }

    public void IncreaseDepth()
    {
    }

    public void DecreaseDepth()
    {
    }
  }

  public class LinkerException : ApplicationException
  {
    public LinkerException(string message) : base(message)
    {
    }
  }

  class LinkerAssemblyResolve
  {
    /// <summary>
    /// Keyed by simple name only, so requests that differ in version or culture share one entry.
    /// Access is locked because resolve events can arrive on several threads.
    /// </summary>
    private static Dictionary<string, Assembly> our_assemblies = new Dictionary<string, Assembly>();

    internal static Assembly SDS2_AssemblyResolve(IDebugLogger logger, string binary_installation, ResolveEventArgs args)
    {
      logger.Log("SDS2_AssemblyResolve(" + args.Name + ")");
      logger.IncreaseDepth();

      if (string.IsNullOrEmpty(binary_installation))
      {
        logger.Log(" ... no installation");
        logger.Log("=> null");
        logger.DecreaseDepth();
        return null;
      }

      var asm_name = new AssemblyName(args.Name);
      // Only names beginning with "DormeNex.SDS2." are served; every other request returns null so
      // other handlers or the default probe can answer.
      if (asm_name.Name.StartsWith("DormeNex.SDS2."))
      {
        logger.Log(" ... starts with DormeNex.SDS2.");
        lock (our_assemblies)
        {
          if (our_assemblies.ContainsKey(asm_name.Name))
          {
            logger.Log("=> cached assembly");
            logger.DecreaseDepth();
            return our_assemblies[asm_name.Name];
          }

          // The file name is the simple name plus ".dll", e.g. DormeNex.SDS2.Model resolves to
          // <bin>\DormeNex.SDS2.Model.dll.
          string asm_path = Path.Combine(binary_installation, asm_name.Name) + ".dll";
          logger.Log(" ... checking at " + asm_path);
          if (File.Exists(asm_path))
          {
            logger.Log(" ... assembly exists");
            try
            {
              logger.Log(" ... try loading");
              Assembly asm = Assembly.LoadFrom(asm_path);
              our_assemblies[asm_name.Name] = asm;
              logger.Log("=> loaded assembly");
              logger.DecreaseDepth();
              return asm;
            }
            catch (Exception ex)
            {
              // A failed load is logged and falls through to null. Nothing is cached, so the next
              // request for that name tries again.
              logger.Log(" ... couldn't load assembly " + ex.Message);
            }
          }
        }

      }

      logger.Log("=> null");
      logger.DecreaseDepth();
      return null;
    }

  }

  static class RegistryRoot
  {
    internal static string ParentPath = @"DormeNex\SDS2";
    internal static string KeyName = @"SDS2_BINDIR";
  }

  interface IDebugLogger
  {
    void IncreaseDepth();

    void DecreaseDepth();

    void Log(string message);
  }

  /// <summary>
  /// Each value equals its year, which the int overload of Link receives through a cast.
  /// </summary>
  public enum MajorVersion
  {
    TwentyTwentyOne = 2021,
    TwentyTwentyTwo = 2022,
    TwentyTwentyThree = 2023,
    TwentyTwentyFour = 2024,
    TwentyTwentyFive = 2025,
    TwentyTwentySix = 2026,
    TwentyTwentySeven = 2027,
    Linked = 2027
  }
}
