// Stand-in for SharpSvn (its NuGet package ships Windows runtimes only): only the members mcl calls,
// handing on to Subversion's `svnversion` (Debian package subversion).
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SharpSvn {
  public class SvnWorkingCopyVersion {
    public long End { get; internal set; }
  }

  public class SvnWorkingCopyClient : IDisposable {
    // "12:15M" -> End 15; false when the folder is no working copy
    public bool GetVersion(string path, out SvnWorkingCopyVersion version) {
      version = null;
      var info = new ProcessStartInfo("svnversion", "\"" + path + "\"") {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
      };
      string output;
      using (var p = Process.Start(info)) {
        output = p.StandardOutput.ReadToEnd().Trim();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
      }
      var m = Regex.Match(output, @"^(\d+:)?(\d+)[MSP]*$");
      if (!m.Success) return false;
      version = new SvnWorkingCopyVersion { End = long.Parse(m.Groups[2].Value) };
      return true;
    }

    public void Dispose() {
    }
  }
}
