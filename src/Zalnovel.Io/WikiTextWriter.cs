/*
 * Stream writer with helpers that emit wiki markup lines: page breaks, section includes, headings
 * and bold text, each ending with a newline.
 */
using System.IO;
using System.Text;

namespace Zalnovel.Io {
  public class WikiTextWriter : StreamWriter {
    public WikiTextWriter(Stream stream, Encoding encoding) : base(stream, encoding) {}

    public void PageBreak() {
      WriteLine("<pagebreak>");
    }

    public void WriteSection(string url) {
      // The double braces are passed as arguments, so they appear literally instead of being read
      // as format placeholders.
      WriteLine("{0}section>{1}&noeditbtn{2}", "{{", url, "}}");
    }

    public void WriteHeader(string header) {
      WriteLine("====== {0} ======", header);
    }

    public void WriteHeader(string tag, string description) {
      WriteLine("====== {0} : {1} ======", tag, description);
    }

    public void WriteBoldLine(string text) {
      WriteLine("**{0}**", text);
    }
  }
}
