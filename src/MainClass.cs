/*
 * Command-line client that converts a document between the imlx and cio XML formats through the
 * ImlxCioConverter library. Main parses the options, then reads the input from a named file or, in
 * pipe mode, from standard input. In file mode the input's extension picks the direction.
 * Converting to cio splits a user dictionary and animations into side files, and converting back
 * merges them in again. Images are taken out before each conversion and put back afterwards, and
 * math mode converts only math markup. The result goes to a derived output file or to standard
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using ImlxCioConverter;

namespace ImlxCioConverterClient
{

	class MainClass
	{
		/// <summary>
		/// Used for read and format errors. Parameter errors exit with 3 and conversion failures
		/// with 1.
		/// </summary>
		const int ERROR_CODE = 2;

		public static void ShowUsage()
		{
			string usage =
				"\nUsage:\n" +
				"\tImlxCioConverterClient sample/online.xml\n" +
				"\tImlxCioConverterClient sample/online.xml -a sample/animation.xml\n" +
				"\tImlxCioConverterClient -h\n" +
				"\tImlxCioConverterClient -v\n" +
				"\tImlxCioConverterClient -p -t imlx\n" +
				"\tImlxCioConverterClient -p -t cio -m\n" +
				"\n" +
				"options:\n" +
				"\t-h\t\t: show help (this text)\n" +
				"\t-v\t\t: show version\n" +
				"\t-p\t\t: pipe mode\n" +
				"\t-t \t\t: input type [imlx,cio]\n" +
				"\t-m\t\t: math mode\n" +
				"\t-d\t\t: debug mode\n";
            ShowVersion();
			Console.WriteLine(usage);
		}

		public static void ShowVersion()
		{
			AssemblyName asmn = Assembly.GetExecutingAssembly().GetName();
			Console.WriteLine("ImlxCioConverter, Version {0}", ImlxCioConverter.Converter.Version());
			Console.WriteLine("{0}, Version {1}", asmn.Name, asmn.Version);
		}

		/// <summary>
		/// Ends the process at once, so code after a call to this never runs on bad input.
		/// </summary>
		public static void FileFormatError()
		{
			Console.WriteLine("Input File Format Error");
			Environment.Exit(ERROR_CODE);
		}



		public static void Main(string[] args)
		{
			// On .NET Core the Shift_JIS encoding used below is only available after this provider
			// is registered.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			List<string> argList = new List<string>(args);

			bool pipeMode = false;
			bool mathMode = false;
			string type = null;
			string inputFile = string.Empty;
			bool debugMode = false;

			bool animationMode = true;
			string animationFile = string.Empty;
			bool userDicMode = false;
			string userDicFile = string.Empty;
			string animationsStr = string.Empty;

			// -h and -v are looked up in the raw arguments before any other option, so they win
			// over everything else.
			if (args.Length < 1) {
				ShowUsage();
				return;
			}
			else if (Array.IndexOf(args, "-h") >= 0) {
				ShowUsage();
				return;
			}
			else if (Array.IndexOf(args, "-v") >= 0) {
				ShowVersion();
				return;
			}

			// Each recognised option is removed from argList, so only the positional input file
			// should remain afterwards.
			int pos = argList.IndexOf("-p");
			if (pos > -1) {
				pipeMode = true;
				// Pipe mode turns animations off, but a later -a turns them back on, and that
				// combination is rejected during validation.
				animationMode = false;
				argList.RemoveAt(pos);
			}

			pos = argList.IndexOf("-t");
			// A -t with no value after it is left in argList and reported later as an unused
			// parameter.
			if (pos > -1 && pos + 1 < argList.Count) {
				argList.RemoveAt(pos);
				type = argList[pos];
				argList.RemoveAt(pos);
			}

			pos = argList.IndexOf("-a");
			if (pos > -1 && pos + 1 < argList.Count) {
				animationMode = true;
				argList.RemoveAt(pos);
				animationFile = argList[pos];
				argList.RemoveAt(pos);
			}

			pos = argList.IndexOf("-m");
			if (pos > -1) {
				mathMode = true;
				argList.RemoveAt(pos);
			}

			pos = argList.IndexOf("-d");
			if (pos > -1) {
				debugMode = true;
				argList.RemoveAt(pos);
			}

			// Exactly one leftover argument becomes the input file. If two or more are left, none
			// is taken and all are reported as unused.
			if (argList.Count == 1) {
				inputFile = argList[0];
				argList.RemoveAt(0);
			}


			if (animationFile == string.Empty) {
				// The chained replaces map both kinds of input name to one side-file name:
				// "doc.xml" becomes "doc.cio" and then "doc.anime.xml", and "doc.imlx" ends the
				// same way.
				animationFile = inputFile.Replace(".xml", ".cio").Replace(".imlx", ".cio").Replace(".cio", ".anime.xml");
			}
			// For example, "doc.imlx" becomes "doc.dic.xml".
			userDicFile = inputFile.Replace(".xml", ".cio").Replace(".imlx", ".cio").Replace(".cio", ".dic.xml");



			// All checks run before exiting, so every parameter problem is printed in one go.
			bool error = false;
			if (pipeMode && type == null) {
				Console.WriteLine("Params Error, file type option required with pipe mode");
				Console.WriteLine("~.exe -p -t imlx");
				error = true;
			}
			if (mathMode && !pipeMode) {
				Console.WriteLine("Params Error, pipe mode required with math mode");
				Console.WriteLine("~.exe -p -m -t imlx");
				error = true;
			}

			if (argList.Count > 0) {
				Console.WriteLine("Params Error, unused params remaind {0}", string.Join(" ", argList));
				error = true;
			}

			if (pipeMode) {
				if (animationMode) {
					Console.WriteLine("Params error, animation option disabled with pipe mode");
					error = true;
				}
			}
			if (error) {
				Environment.Exit(3);
			}



			TextReader r;
			if (pipeMode) {
				r = Console.In;
			}
			else {
				// A file that cannot be opened sets the exit code and returns normally instead of
				// calling Environment.Exit.
				try {
					r = new StreamReader(inputFile);
				}
				catch (Exception e) {
					Console.WriteLine(e.Message);
					Environment.ExitCode = ERROR_CODE;
					return;
				}
			}

			string inputStr = r.ReadToEnd();
			r.Close();
			string resultXmlStr = null;

			// The first read uses the reader's default decoding. Only a file can be read a second
			// time, so pipe input is never re-decoded as Shift_JIS.
			if ((!pipeMode) && (inputStr.Contains("encoding=\"shift_jis\"", StringComparison.OrdinalIgnoreCase))) {
				// reload as shift_jis
				r = new StreamReader(inputFile, System.Text.Encoding.GetEncoding("Shift_JIS"));
				inputStr = r.ReadToEnd();
				r.Close();
			}

			string outputFile = string.Empty;
			if (!pipeMode) {
				ShowVersion();

				Console.WriteLine("input : {0}", Path.GetFullPath(inputFile));

				// convert output file name
				outputFile = Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileNameWithoutExtension(inputFile));
				// In file mode the extension replaces any -t value, and ".imlx" is checked first.
				// For example, "sample/online.xml" gives type cio and output "sample/online.imlx".
				// A name with neither extension keeps the -t type, or null.
				if (inputFile.Contains(".imlx")) {
					type = "imlx";
					outputFile += ".xml";
				}
				else if (inputFile.Contains(".xml")) {
					type = "cio";
					outputFile += ".imlx";
				}
			}

			// Any type other than imlx, including null, must contain the online root element. So a
			// wrong-extension file can fail here with code 2 before it ever reaches the extension
			// check.
			if (!mathMode) {
				// kind of format check
				if (type == "imlx") {
					if (!inputStr.Contains("<InftyDocument")) {
						FileFormatError();
					}
				}
				else {
					if (!inputStr.Contains("<InftyOnlineDocument")) {
						FileFormatError();
					}
				}
			}


			string inputXmlDocHeader = string.Empty;

			// The steps run in order: split off the dictionary, split off the animations, strip
			// the images, convert, put the images back, then write the animation file.
			if (type == "imlx") {
				try {
					if (mathMode) {
						resultXmlStr = MblockToMathml.convert(inputStr);
					}
					else {
						userDicMode = true;


						Result result;

						string userDicStr;
						// The user dictionary is split off before anything else so that the later
						// steps and the conversion only see the document body; in pipe mode, with no side
						// file to hold it, it stays in the document.
						result = Converter.SplitUserDic(inputStr, out resultXmlStr, out userDicStr, debugMode);
						if (!result.IsOK) {
							Console.WriteLine(result.Message);
							Environment.Exit(1);
						}

						if (!pipeMode) {
							inputStr = resultXmlStr;
							File.WriteAllText(userDicFile, inputXmlDocHeader + Environment.NewLine + userDicStr);
						}

						if (animationMode) {
							// Animations are moved into animationsStr here and written to the
							// animation side file after conversion.
							inputStr = OfflineToOnline.splitAnimationsExt(inputStr, out animationsStr);
						}

						string inputWithoutImages;
						// Images are stripped and later put back using the input file's path.
						Images.splitImages(inputStr, inputFile, out inputWithoutImages);

						inputStr = inputWithoutImages;


						string convertResultStr;
						// A failed Result and a thrown exception both end the process with code 1.
						result = Converter.ConvertToOnline(inputStr, out resultXmlStr, false, out convertResultStr, debugMode);
						if (!result.IsOK) {
							Console.WriteLine(result.Message);
							Environment.Exit(1);
						}

						string outputWithImages;

						Images.integlateImages(resultXmlStr, inputFile, out outputWithImages, debugMode);

						resultXmlStr = outputWithImages;

						inputXmlDocHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
						if (animationMode) {
							File.WriteAllText(animationFile, inputXmlDocHeader + Environment.NewLine + animationsStr);
						}
					}
				}
				catch (Exception e) {
					Console.WriteLine("convert error {0}", e.Message);
					Console.WriteLine(e.StackTrace);
					Environment.Exit(1);
				}
			}
			else if (type == "cio") {
				try {
					if (mathMode) {
						resultXmlStr = MathmlToMblock.convert(inputStr);
					}
					else {
						// Whether the side files exist decides whether animations and the
						// dictionary are merged, whatever the options said earlier.
						if (File.Exists(animationFile)) {
							animationsStr = File.ReadAllText(animationFile);
							animationMode = true;
						}
						else {
							animationMode = false;
						}

						if (File.Exists(userDicFile)) {
							userDicMode = true;


							string userDicData = File.ReadAllText(userDicFile);
							Result rt;


							// The dictionary is merged before the animations are integrated.
							rt = Converter.IntegrateUserDic(inputStr, userDicData, out inputStr, false);
							if (!rt.IsOK) {
								Console.WriteLine(rt.Message);
								Environment.Exit(1);
							}
						}

						if (animationMode) {
							inputStr = OnlineToOffline.integrateAnimationExt(inputStr, animationsStr);
						}

						string inputWithoutImages;
						Images.splitImages(inputStr, inputFile, out inputWithoutImages);


						Result result;
						// The image-free text goes straight into the conversion, and the animation
						// text is passed along as well.
						result = Converter.ConvertToOffline(inputWithoutImages, out resultXmlStr, false, animationsStr, debugMode);
						if (!result.IsOK) {
							Console.WriteLine(result.Message);
							Environment.Exit(1);
						}

						string outputWithImages;

						Images.integlateImages(resultXmlStr, inputFile, out outputWithImages, debugMode);

						resultXmlStr = outputWithImages;
					}
				}
				catch (Exception e) {
					Console.WriteLine("convert error {0}", e.Message);
					Console.WriteLine(e.StackTrace);
					Environment.Exit(1);
				}
			}
			else {
				// This is reached when the type is neither imlx nor cio, for example after an
				// unknown -t value.
				Console.WriteLine("Wrong file extension");
				Environment.ExitCode = ERROR_CODE;
				return;
			}

			// Math output is emitted without an XML declaration.
			if (!mathMode) {
				inputXmlDocHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
				resultXmlStr = inputXmlDocHeader + Environment.NewLine + resultXmlStr;
			}

			if (!pipeMode) {
				File.WriteAllText(outputFile, resultXmlStr);
				Console.WriteLine("output: {0}", Path.GetFullPath(outputFile));
			}
			else {
				// Written without a trailing newline, so the piped output matches the converted
				// text exactly.
				Console.Write(resultXmlStr);
			}
			return;
		}
	}
}
