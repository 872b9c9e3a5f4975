// Stands in for the ImlxCioConverter library, which this repository does not hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ImlxCioConverter
{
	public class Result
	{
		public Result(bool isOK, string message)
		{
			IsOK = isOK;
			Message = message;
		}

		public bool IsOK { get; }
		public string Message { get; }
	}

	public static class Converter
	{
		internal static XDocument Parse(string text)
		{
			return XDocument.Parse(text.TrimStart(), LoadOptions.PreserveWhitespace);
		}

		internal static string Text(XNode node, bool indent = false)
		{
			return indent ? XDocument.Parse(node.ToString()).ToString() : node.ToString(SaveOptions.DisableFormatting);
		}

		internal static void Debug(bool debug, string line)
		{
			if (debug) {
				Console.Error.WriteLine(line);
			}
		}

		public static string Version()
		{
			return typeof(Converter).Assembly.GetName().Version.ToString();
		}

		public static Result SplitUserDic(string input, out string output, out string userDic, bool debug)
		{
			output = userDic = string.Empty;
			try {
				XDocument doc = Parse(input);
				XElement dic = doc.Root.Element("UserDic");
				if (dic != null) {
					userDic = Text(dic);
					dic.Remove();
				}
				output = Text(doc);
			}
			catch (XmlException e) {
				return new Result(false, e.Message);
			}
			Debug(debug, "SplitUserDic: user dictionary " + (userDic.Length > 0 ? "split off" : "not found"));
			return new Result(true, string.Empty);
		}

		public static Result IntegrateUserDic(string input, string userDic, out string output, bool debug)
		{
			output = input;
			if (string.IsNullOrWhiteSpace(userDic)) {
				return new Result(true, string.Empty);
			}
			try {
				XDocument doc = Parse(input);
				doc.Root.AddFirst(Parse(userDic).Root);
				output = Text(doc);
			}
			catch (XmlException e) {
				return new Result(false, e.Message);
			}
			Debug(debug, "IntegrateUserDic: user dictionary put back");
			return new Result(true, string.Empty);
		}

		public static Result ConvertToOnline(string input, out string output, bool indent, out string report, bool debug)
		{
			return Convert(input, out output, indent, out report, debug, "InftyOnlineDocument", "mblock", MblockToMathml.convert);
		}

		public static Result ConvertToOffline(string input, out string output, bool indent, string animation, bool debug)
		{
			return Convert(input, out output, indent, out _, debug, "InftyDocument", "math", MathmlToMblock.convert);
		}

		// Renames the root and converts each formula element; the animation is already in the input.
		static Result Convert(string input, out string output, bool indent, out string report, bool debug, string root, string formula, Func<string, string> convert)
		{
			output = report = string.Empty;
			try {
				XDocument doc = Parse(input);
				doc.Root.Name = root;
				List<XElement> formulas = doc.Descendants().Where(e => e.Name.LocalName == formula).ToList();
				foreach (XElement e in formulas) {
					e.ReplaceWith(XElement.Parse(convert(Text(e))));
				}
				output = Text(doc, indent);
				report = string.Format("{0} formulas converted to {1}", formulas.Count, root);
			}
			catch (XmlException e) {
				return new Result(false, e.Message);
			}
			Debug(debug, "Convert: " + report);
			return new Result(true, string.Empty);
		}
	}

	public static class MblockToMathml
	{
		public static string convert(string mblock)
		{
			string text = string.Concat(XElement.Parse(mblock).Value.Where(c => !char.IsWhiteSpace(c)));
			int pos = 0;
			return Converter.Text(new XElement("math", Sequence(text, ref pos, false)));
		}

		static List<XElement> Sequence(string text, ref int pos, bool group)
		{
			List<XElement> items = new List<XElement>();
			while (pos < text.Length) {
				if (group && text[pos] == '}') {
					pos++;
					return items;
				}
				XElement item = Atom(text, ref pos);
				while (pos + 1 < text.Length && (text[pos] == '^' || text[pos] == '_')) {
					string name = text[pos] == '^' ? "msup" : "msub";
					pos++;
					item = new XElement(name, item, Atom(text, ref pos));
				}
				items.Add(item);
			}
			if (group) {
				throw new FormatException("'{' without '}' in mblock " + text);
			}
			return items;
		}

		static XElement Atom(string text, ref int pos)
		{
			int start = pos;
			char c = text[pos++];
			if (c == '{') {
				return new XElement("mrow", Sequence(text, ref pos, true));
			}
			if (char.IsLetter(c)) {
				return new XElement("mi", c.ToString());
			}
			if (!char.IsDigit(c)) {
				return new XElement("mo", c.ToString());
			}
			while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) {
				pos++;
			}
			return new XElement("mn", text.Substring(start, pos - start));
		}
	}

	public static class MathmlToMblock
	{
		public static string convert(string math)
		{
			return Converter.Text(new XElement("mblock", Inner(XElement.Parse(math))));
		}

		static string Inner(XElement e)
		{
			return string.Concat(e.Elements().Select(Notation));
		}

		static string Notation(XElement e)
		{
			switch (e.Name.LocalName) {
			case "mi":
			case "mn":
			case "mo":
				return e.Value.Trim();
			case "mrow":
				return "{" + Inner(e) + "}";
			case "msup":
			case "msub":
				string[] parts = e.Elements().Select(Notation).ToArray();
				return parts[0] + (e.Name.LocalName == "msup" ? "^" : "_") + parts[1];
			default:
				throw new NotSupportedException("MathML element " + e.Name.LocalName + " is not supported");
			}
		}
	}

	public static class OfflineToOnline
	{
		public static string splitAnimationsExt(string input, out string animations)
		{
			XDocument doc = Converter.Parse(input);
			List<XElement> found = doc.Root.Elements("Animation").ToList();
			animations = Converter.Text(new XElement("Animations", found));
			found.ForEach(e => e.Remove());
			return Converter.Text(doc);
		}
	}

	public static class OnlineToOffline
	{
		public static string integrateAnimationExt(string input, string animations)
		{
			XDocument doc = Converter.Parse(input);
			doc.Root.Add(Converter.Parse(animations).Root.Elements());
			return Converter.Text(doc);
		}
	}

	public static class Images
	{
		static readonly Dictionary<string, List<string>> store = new Dictionary<string, List<string>>();

		public static void splitImages(string input, string inputFile, out string output)
		{
			XDocument doc = Converter.Parse(input);
			List<XElement> images = doc.Descendants("Image").ToList();
			store[inputFile] = images.Select(e => e.Value).ToList();
			images.ForEach(e => e.RemoveNodes());
			output = Converter.Text(doc);
		}

		public static void integlateImages(string input, string inputFile, out string output, bool debug)
		{
			XDocument doc = Converter.Parse(input);
			List<XElement> images = doc.Descendants("Image").ToList();
			List<string> data = store[inputFile];
			for (int i = 0; i < images.Count && i < data.Count; i++) {
				images[i].Value = data[i];
			}
			output = Converter.Text(doc);
			Converter.Debug(debug, string.Format("integlateImages: {0} images filled", Math.Min(images.Count, data.Count)));
		}
	}
}
