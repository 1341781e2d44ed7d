/*
 * Tests Linker.Link and LinkerAssemblyResolve.SDS2_AssemblyResolve against an installation folder
 * beside the test binaries. The resolve tests call the handler directly and check what it writes
 * to a temporary debug log. The Link test relies on failed Link calls not using up the single
 * allowed link: two failures come first, then a success, then a repeat that must throw.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DormeNex.SDS2
{
  public class LinkerTests
  {
    static readonly string installation = Path.Combine(AppContext.BaseDirectory, "installation");
    static readonly string model_file = Path.Combine(installation, "DormeNex.SDS2.Model.dll");

    /// <summary>
    /// Builds a ResolveEventArgs from the name and calls the handler directly, so resolution is
    /// tested without calling Link.
    /// </summary>
    static Assembly Resolve(IDebugLogger logger, string binary_installation, string name)
    {
      return LinkerAssemblyResolve.SDS2_AssemblyResolve(logger, binary_installation, new ResolveEventArgs(name));
    }

    static string Trace(string file)
    {
      // FileShare.ReadWrite lets the log be read even if the logger still has the file open.
      using (var reader = new StreamReader(File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        return reader.ReadToEnd();
    }

    [Fact]
    public void LinkServesTheInstallationOnceAndOnlyOnce()
    {
      var library = Path.GetDirectoryName(typeof(Linker).Assembly.Location);
      var no_bin = Path.GetFullPath(Path.Combine(library, "..", "..", "bin"));
      // The versioned overload is expected to fail with a message naming the bin folder two levels
      // above the library's own folder.
      var error = Assert.Throws<LinkerException>(() => Linker.Link(MajorVersion.TwentyTwentyFive, 1));
      Assert.Equal("Cannot find installation path " + no_bin, error.Message);

      var missing = Path.Combine(installation, "missing");
      error = Assert.Throws<LinkerException>(() => Linker.Link(missing));
      Assert.Equal("Cannot find installation path " + missing, error.Message);

      Assert.True(Linker.Link(installation));
      // A version above the stand-in's: a copy another test already loaded cannot answer it alone.
      var model = Assembly.Load("DormeNex.SDS2.Model, Version=99.0.0.0");
      Assert.Equal(model_file, model.Location);

      error = Assert.Throws<LinkerException>(() => Linker.Link(installation));
      Assert.Equal("Cannot call DormeNex.SDS2.Linker.Link multiple times.", error.Message);
    }

    [Fact]
    public void ResolveKeepsOneAssemblyPerSimpleName()
    {
      var trace = Path.GetTempFileName();
      var first = Resolve(new NoLogger(), installation, "DormeNex.SDS2.Model, Version=1.0.0.0");
      // The versions differ, yet the same instance comes back, so the handler keeps one assembly
      // per simple name and logs the second hit as cached.
      var other = Resolve(new DebugFileLogger(trace), installation, "DormeNex.SDS2.Model, Version=9.9.0.0");
      Assert.Equal(model_file, first.Location);
      Assert.Same(first, other);
      Assert.Contains("=> cached assembly", Trace(trace));
    }

    [Fact]
    public void ResolveAnswersNullForWhatItDoesNotServe()
    {
      File.Copy(model_file, Path.Combine(installation, "Other.Model.dll"), true);
      File.WriteAllText(Path.Combine(installation, "DormeNex.SDS2.Broken.dll"), "not an assembly");
      var trace = Path.GetTempFileName();
      var logger = new DebugFileLogger(trace);

      // A matching file alone is not enough, because Other.Model.dll exists but resolves to null.
      Assert.Null(Resolve(logger, installation, "Other.Model"));
      Assert.NotNull(Resolve(logger, installation, "DormeNex.SDS2.Model"));
      Assert.Null(Resolve(logger, "", "DormeNex.SDS2.Model"));
      Assert.Null(Resolve(logger, installation, "DormeNex.SDS2.Missing"));
      // A file that is not an assembly yields null and a log line rather than an exception.
      Assert.Null(Resolve(logger, installation, "DormeNex.SDS2.Broken"));
      Assert.Contains(" ... couldn't load assembly ", Trace(trace));
    }
  }
}
