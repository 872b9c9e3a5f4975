/*
 * Runs the built ImlxCioConverterClient as a separate dotnet process and checks its exit codes,
 * console text and the files it writes. Each test gets a fresh temporary folder, filled by the
 * constructor and deleted by Dispose. That folder is also the child's working directory, so
 * relative paths in arguments resolve there. The shared constants describe one offline document
 * and the exact online forms expected from it, so a change to the conversion rules means changing
 * these strings together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace ImlxCioConverterClient.Tests
{
	public class ClientTests : IDisposable
	{
		/// <summary>
		/// Written files are expected to start with this UTF-8 declaration and the platform
		/// newline; -m output and the .dic.xml file carry none.
		/// </summary>
		static readonly string Header = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine;
		/// <summary>
		/// Holds every part the client separates: a user dictionary first, two formulas, an Image
		/// with data and two Animations at the end of the root, so a round trip must put each back
		/// in its place.
		/// </summary>
		const string Doc = "<InftyDocument><UserDic><Word>ab</Word></UserDic><Page><Line>Text <mblock>{x+10}_n^2</mblock> and <mblock>y^{2}</mblock></Line><Image name=\"p\">iVBORw0K</Image></Page><Animation id=\"1\" /><Animation id=\"2\" /></InftyDocument>";
		/// <summary>
		/// MathML expected for {x+10}_n^2: the braces give an mrow, _n wraps it in msub, and ^2
		/// then wraps that msub in msup.
		/// </summary>
		const string Formula = "<math><msup><msub><mrow><mi>x</mi><mo>+</mo><mn>10</mn></mrow><mi>n</mi></msub><mn>2</mn></msup></math>";
		const string Animations = "<Animations><Animation id=\"1\" /><Animation id=\"2\" /></Animations>";

		// Each test works in a new folder holding doc.imlx and a copy of sample/.
		readonly string dir = Directory.CreateTempSubdirectory().FullName;

		public ClientTests()
		{
			File.WriteAllText(Path.Combine(dir, "doc.imlx"), Doc);
			Directory.CreateDirectory(Path.Combine(dir, "sample"));
			foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sample"))) {
				File.Copy(file, Path.Combine(dir, "sample", Path.GetFileName(file)));
			}
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		string Read(string name)
		{
			return File.ReadAllText(Path.Combine(dir, name));
		}

		(int Code, string Out, string Err) Run(string input, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ImlxCioConverterClient.dll"));
			foreach (string arg in args) {
				info.ArgumentList.Add(arg);
			}
			using Process process = Process.Start(info);
			// Standard error is read in the background before any input is written, so the test
			// does not stall if the child fills its error pipe while the test is waiting on
			// another stream.
			var error = process.StandardError.ReadToEndAsync();
			if (input != null) {
				process.StandardInput.Write(input);
			}
			// Closed even when no input is given, so a client reading standard input sees its end
			// instead of waiting.
			process.StandardInput.Close();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, output, error.Result);
		}

		[Fact]
		public void HelpAndVersion()
		{
			string version = Run(null, "-v").Out;
			Assert.Matches(@"^ImlxCioConverter, Version [\d.]+\r?\nImlxCioConverterClient, Version [\d.]+\r?\n$", version);
			foreach (string[] args in new[] { new string[0], new[] { "-h" } }) {
				string help = Run(null, args).Out;
				// Help, with no arguments or with -h, begins with the same two version lines.
				Assert.StartsWith(version, help);
				Assert.Contains("-p -t cio -m", help);
			}
		}

		[Fact]
		public void OfflineToOnlineWritesDocumentAndSideFiles()
		{
			var run = Run(null, "doc.imlx");
			Assert.Equal(0, run.Code);
			Assert.Contains("input : " + Path.Combine(dir, "doc.imlx"), run.Out);
			Assert.Contains("output: " + Path.Combine(dir, "doc.xml"), run.Out);
			// The online document lacks the user dictionary and animations, yet the Image keeps
			// its data.
			Assert.Equal(Header + "<InftyOnlineDocument><Page><Line>Text " + Formula + " and <math><msup><mi>y</mi><mrow><mn>2</mn></mrow></msup></math></Line><Image name=\"p\">iVBORw0K</Image></Page></InftyOnlineDocument>", Read("doc.xml"));
			Assert.Equal(Environment.NewLine + "<UserDic><Word>ab</Word></UserDic>", Read("doc.dic.xml"));
			Assert.Equal(Header + Animations, Read("doc.anime.xml"));
		}

		[Fact]
		public void OnlineToOfflineRestoresTheDocument()
		{
			Run(null, "doc.imlx");
			// Deleting the offline file means the comparison below checks a file rebuilt from
			// doc.xml and the side files.
			File.Delete(Path.Combine(dir, "doc.imlx"));
			Assert.Equal(0, Run(null, "doc.xml").Code);
			Assert.Equal(Header + Doc, Read("doc.imlx"));
		}

		[Fact]
		public void DebugModeReportsEachStep()
		{
			// With -d the step messages go to standard error; the count of 1 shows the single
			// Image was filled back.
			var run = Run(null, "-d", "doc.imlx");
			Assert.Equal(0, run.Code);
			Assert.Contains(Formula, Read("doc.xml"));
			Assert.Contains("SplitUserDic: user dictionary split off", run.Err);
			Assert.Contains("Convert: 2 formulas converted", run.Err);
			Assert.Contains("integlateImages: 1 images filled", run.Err);
		}

		[Fact]
		public void PipeModeConvertsDocumentsWithoutSideFiles()
		{
			// In pipe mode the user dictionary stays inside the document instead of going to a
			// side file.
			var online = Run(Doc, "-p", "-t", "imlx");
			Assert.StartsWith(Header + "<InftyOnlineDocument><UserDic><Word>ab</Word></UserDic><Page><Line>Text " + Formula, online.Out);
			var offline = Run(online.Out, "-p", "-t", "cio");
			Assert.StartsWith(Header + "<InftyDocument><UserDic><Word>ab</Word></UserDic><Page><Line>Text <mblock>{x+10}_n^2</mblock>", offline.Out);
			// GetFiles lists only the top folder, where doc.imlx should be the only file; sample/
			// is a subfolder.
			Assert.Single(Directory.GetFiles(dir));
		}

		[Fact]
		public void PipeMathFollowsTheMblockRules()
		{
			// The space in {i t} is dropped, and 12 and 1.5 each become one mn because digits and
			// dots are read together.
			string math = Run("<mblock>x_12^{i t}-1.5</mblock>\n", "-p", "-t", "imlx", "-m").Out;
			Assert.Equal("<math><msup><msub><mi>x</mi><mn>12</mn></msub><mrow><mi>i</mi><mi>t</mi></mrow></msup><mo>-</mo><mn>1.5</mn></math>", math);
			// A MathML namespace on the root does not change the result, and the dropped space is
			// not restored.
			string mblock = Run(math.Replace("<math>", "<math xmlns=\"http://www.w3.org/1998/Math/MathML\">"), "-p", "-t", "cio", "-m").Out;
			Assert.Equal("<mblock>x_12^{it}-1.5</mblock>", mblock);
		}

		[Fact]
		public void AnimationOptionNamesTheSideFile()
		{
			// The offline output lands next to the input as sample/online.imlx, with the named
			// animation appended at the end of the root.
			Assert.Equal(0, Run(null, "sample/online.xml", "-a", "sample/animation.xml").Code);
			string offline = Read("sample/online.imlx");
			Assert.Contains("<mblock>πr^2</mblock>", offline);
			Assert.Contains("<Animation name=\"fade\" page=\"1\" /></InftyDocument>", offline);
			// Going online, -a names the file that receives the animations in place of
			// doc.anime.xml.
			Assert.Equal(0, Run(null, "doc.imlx", "-a", "out.xml").Code);
			Assert.Equal(Header + Animations, Read("out.xml"));
			Assert.False(File.Exists(Path.Combine(dir, "doc.anime.xml")));
		}

		[Fact]
		public void ShiftJisInputIsReread()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			foreach (string name in new[] { "shift_jis", "Shift_JIS" }) {
				// Both spellings of the encoding name are declared; each file must come out as
				// UTF-8 with the Japanese text intact.
				File.WriteAllText(Path.Combine(dir, name + ".imlx"), "<?xml version=\"1.0\" encoding=\"" + name + "\"?><InftyDocument><Line>日本語 <mblock>x^2</mblock></Line></InftyDocument>", Encoding.GetEncoding("Shift_JIS"));
				Assert.Equal(0, Run(null, name + ".imlx").Code);
				Assert.Equal(Header + "<InftyOnlineDocument><Line>日本語 <math><msup><mi>x</mi><mn>2</mn></msup></math></Line></InftyOnlineDocument>", Read(name + ".xml"));
			}
		}

		[Theory]
		[InlineData(2, "Input File Format Error", "<Doc />", "doc.imlx")]
		[InlineData(2, "Could not find file", null, "none.imlx")]
		[InlineData(1, "does not match the end tag", "<InftyDocument><Line></InftyDocument>", "doc.imlx")]
		[InlineData(1, "convert error '{' without '}'", "<InftyDocument><mblock>{x</mblock></InftyDocument>", "doc.imlx")]
		[InlineData(1, "convert error MathML element mfrac", "<InftyOnlineDocument><math><mfrac /></math></InftyOnlineDocument>", "doc.xml")]
		[InlineData(3, "pipe mode required", null, "-m doc.imlx")]
		[InlineData(3, "animation option disabled", null, "-p -t imlx -a x.xml")]
		[InlineData(3, "file type option required", null, "-p")]
		public void ErrorsExitWithTheirCode(int code, string message, string content, string args)
		{
			// The last argument names the file the content goes to; with no content nothing is
			// written, so none.imlx stays missing.
			string[] list = args.Split(' ');
			if (content != null) {
				File.WriteAllText(Path.Combine(dir, list[^1]), content);
			}
			var run = Run(null, list);
			// Codes: 2 for an unreadable or unknown input file, 1 for XML and formula errors, 3
			// for bad option combinations; messages are expected on standard output.
			Assert.Equal(code, run.Code);
			Assert.Contains(message, run.Out);
		}
	}
}
