/*
 * Drives the whole program through Program.Main: each test writes XML and a script into a fresh
 * folder, runs the script, and checks the exit code and the edited file, console output, log file
 * or archive. The helpers build up from one another: write stores a file, run writes and runs a
 * script, console captures standard output from a run that must succeed, and edit wraps lines
 * between an OPEN and a SAVE and returns the reloaded root. Dispose restores the console streams
 * and removes the folder and its mirror under /Galmevia/Archives. Parallel runs are turned off
 * because the runs share Temp, the console and the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

// The runs share /Galmevia/Temp, the console and the log file, so they go one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateXmlFiles.Tests {
    public class ScriptTests : IDisposable {
        /// <summary>
        /// The Guid ("N" is 32 hex digits without dashes) gives each test instance its own folder,
        /// so names like a.xml can repeat across tests.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "uxf" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The real console streams are kept here so Dispose can put them back after a test swaps
        /// in a StringReader or StringWriter; otherwise later tests would read or write through the
        /// swapped stream.
        /// </summary>
        private readonly TextReader stdin = Console.In;
        private readonly TextWriter stdout = Console.Out;

        public ScriptTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
            Directory.Delete(dir, true);
            // Archives go to "/Galmevia/Archives" + the test folder's full path, as the first test
            // asserts; only runs that archive create it, so its existence is checked first.
            if (Directory.Exists("/Galmevia/Archives" + dir)) {
                Directory.Delete("/Galmevia/Archives" + dir, true);
            }
        }

        private string write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private int run(params string[] lines)
        {
            // Each call overwrites the same script.txt.
            return Program.Main(new[] { write("script.txt", string.Join("\n", lines)) });
        }

        private string console(params string[] lines)
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // If this assertion fails, stdout stays redirected until Dispose restores it.
            Assert.Equal(0, run(lines));
            Console.SetOut(stdout);
            return output.ToString();
        }

        /// <summary>Runs the lines between an OPEN that checks and signs nothing and a SAVE.</summary>
        private string edit(string xml, params string[] lines)
        {
            string path = write("a.xml", xml);
            // Per openRefusesABadSignatureOrAMissingFileAndDsSavesUnsigned, --dc lets an unsigned
            // file open and --ds saves it without a signature.
            Assert.Equal(0, run(new[] { "OPEN " + path + " --dc --ds" }.Concat(lines).Concat(new[] { "SAVE" }).ToArray()));
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // XmlDocument writes empty elements as "<b />", which is the form the expected strings
            // use.
            return doc.DocumentElement.OuterXml;
        }

        [Fact]
        public void wholeRunUpdatesAndSignsTheOriginalAndAFailingRunLeavesIt()
        {
            string path = write("a.xml", "<r><a>1</a></r>");
            // The --dc run saves the plain file signed, so the next run can open it without --dc.
            // Success then shows an updated value, a signature comment, an a.xml_ archive copy and
            // no Temp folder.
            Assert.Equal(0, run("OPEN " + path + " --dc", "SAVE"));
            Assert.Equal(0, run("OPEN " + path, "UPDATE VALUE /r/a -> 2", "SAVE"));
            Assert.Contains("<a>2</a>", File.ReadAllText(path));
            Assert.Contains("<!-- signature: ", File.ReadAllText(path));
            Assert.NotEmpty(Directory.GetFiles("/Galmevia/Archives" + dir, "a.xml_*"));
            Assert.False(Directory.Exists("/Galmevia/Temp"));

            string signedText = File.ReadAllText(path);
            // Both runs save and then fail, on the unknown MOVE and on a FOR header the run
            // rejects; the original stays byte-identical because Main copies only after success.
            Assert.Equal(1, run("OPEN " + path, "UPDATE VALUE /r/a -> 3", "SAVE", "MOVE /r/a"));
            Assert.Equal(1, run("OPEN " + path, "UPDATE VALUE /r/a -> 3", "SAVE", "FOR i 0; $i < 1; 1"));
            Assert.Equal(signedText, File.ReadAllText(path));
            Assert.False(Directory.Exists("/Galmevia/Temp"));
            // The untouched signed file still opens.
            Assert.Equal(0, run("OPEN " + path));

            // Same-named files in same-named folders elsewhere each keep their own temporary copy.
            Directory.CreateDirectory(Path.Combine(dir, "x", "conf"));
            Directory.CreateDirectory(Path.Combine(dir, "y", "conf"));
            string first = write("x/conf/c.xml", "<r><a>0</a></r>");
            string second = write("y/conf/c.xml", "<r><a>0</a></r>");
            // One script edits two same-named files, and each keeps its own value.
            Assert.Equal(0, run("OPEN " + first + " --dc --ds", "UPDATE VALUE /r/a -> 1", "SAVE",
                "OPEN " + second + " --dc --ds", "UPDATE VALUE /r/a -> 2", "SAVE"));
            Assert.Contains("<a>1</a>", File.ReadAllText(first));
            Assert.Contains("<a>2</a>", File.ReadAllText(second));

            // Passing no argument and passing a missing script both return 1.
            Assert.Equal(1, Program.Main(new string[0]));
            Assert.Equal(1, Program.Main(new[] { Path.Combine(dir, "none.txt") }));
        }

        [Fact]
        public void openRefusesABadSignatureOrAMissingFileAndDsSavesUnsigned()
        {
            string path = write("a.xml", "<r><a>1</a></r>");
            // An unsigned file is refused without --dc, a missing file fails even with --dc, and a
            // signed file whose content is changed afterwards is refused.
            Assert.Equal(1, run("OPEN " + path));
            Assert.Equal(1, run("OPEN " + Path.Combine(dir, "none.xml") + " --dc"));
            Assert.Equal(0, run("OPEN " + path + " --dc", "SAVE"));
            File.WriteAllText(path, File.ReadAllText(path).Replace("<a>1</a>", "<a>9</a>"));
            Assert.Equal(1, run("OPEN " + path));

            // After a --ds save, the file no longer opens without --dc.
            Assert.Equal(0, run("OPEN " + path + " --dc --ds", "UPDATE VALUE /r/a -> 2", "SAVE"));
            Assert.Contains("<a>2</a>", File.ReadAllText(path));
            Assert.Equal(1, run("OPEN " + path));
        }

        [Fact]
        public void ifElseEndifNestsAndEndforCannotCloseAnIf()
        {
            // The outer IF is false, so the whole inner IF/ELSE is skipped, including its ELSE.
            // The outer ELSE runs, x != y is true, and a becomes "outer" while b keeps 0.
            string xml = edit("<r><a>0</a><b>0</b></r>",
                "IF 1 == 2",
                "IF 1 == 1",
                "ELSE",
                "UPDATE VALUE /r/a -> inner",
                "ENDIF",
                "ELSE",
                "IF x != y",
                "UPDATE VALUE /r/a -> outer",
                "ELSE",
                "UPDATE VALUE /r/b -> wrong",
                "ENDIF",
                "ENDIF");
            Assert.Contains("<a>outer</a><b>0</b>", xml);

            string path = write("b.xml", "<r/>");
            // An ENDFOR whose nearest open block is an IF fails, whether or not a FOR is open
            // outside it.
            Assert.Equal(1, run("OPEN " + path + " --dc --ds", "IF 1 == 1", "ENDFOR"));
            Assert.Equal(1, run("OPEN " + path + " --dc --ds", "FOR i = 0; $i < 2; i = $i + 1", "IF 1 == 1", "ENDFOR"));
        }

        [Fact]
        public void forRepeatsItsBody()
        {
            // i runs 0, 1, 2 and adds three n elements. The inner FOR sits inside a false IF, so
            // it never creates anything, and its ENDFOR does not disturb the outer loop.
            string xml = edit("<r/>",
                "FOR i = 0; $i < 3; i = $i + 1",
                "CREATE /r -> <n>$i</n> --f",
                "IF 1 == 2",
                "FOR j = 0; $j < 3; j = $j + 1",
                "CREATE /r -> <skipped/> --f",
                "ENDFOR",
                "ENDIF",
                "ENDFOR");
            Assert.Contains("<r><n>0</n><n>1</n><n>2</n></r>", xml);
        }

        [Fact]
        public void createForcesSkipsOrAsks()
        {
            const string xml = "<r><a><b /></a><a /></r>";
            // --f adds b to every match, even the one that has a b already, while --n adds it only
            // where none exists.
            Assert.Contains("<r><a><b /><b /></a><a><b /></a></r>", edit(xml, "CREATE /r/a -> <b/> --f"));
            Assert.Contains("<r><a><b /></a><a><b /></a></r>", edit(xml, "CREATE /r/a -> <b/> --n"));

            // Without a flag, the console answers decide: "x" then "N" gives the --n result, and
            // "y" gives the --f result.
            Console.SetIn(new StringReader("x\nN\n"));
            Assert.Contains("<r><a><b /></a><a><b /></a></r>", edit(xml, "CREATE /r/a -> <b/>"));
            Console.SetIn(new StringReader("y\n"));
            Assert.Contains("<r><a><b /><b /></a><a><b /></a></r>", edit(xml, "CREATE /r/a -> <b/>"));
        }

        [Fact]
        public void readTakesAnXpathAnIndexAnotherFileOrAnExpression()
        {
            string other = write("other.xml", "<o><v>far</v></o>");
            // |1 picks the zero-based second match (y), --f takes the first of several (x),
            // FROMFILE reads a file that --dc opens unsigned, and "6 / 2" is computed to 3.
            string xml = edit("<r><a>x</a><a>y</a><b/><c/><d/><e/></r>",
                "READ one -> /r/a|1",
                "READ two -> /r/a --f",
                "READ three -> /o/v FROMFILE " + other + " --dc",
                "READ four -> 6 / 2",
                "UPDATE VALUE /r/b -> $one",
                "UPDATE VALUE /r/c -> $two",
                "UPDATE VALUE /r/d -> $three",
                "UPDATE VALUE /r/e -> $four");
            Assert.Contains("<b>y</b><c>x</c><d>far</d><e>3</e>", xml);

            // With two matches and no --f, the console answers 5 and then 1; the expected y is the
            // match that /r/a|1 picks.
            Console.SetIn(new StringReader("5\n1\n"));
            Assert.Contains("<b>y</b>", edit("<r><a>x</a><a>y</a><b/></r>", "READ v -> /r/a", "UPDATE VALUE /r/b -> $v"));

            string path = write("b.xml", "<r/>");
            // A path with no match, and an index past the matches (/r has one), both fail the run.
            Assert.Equal(1, run("OPEN " + path + " --dc --ds", "READ v -> /r/missing"));
            Assert.Equal(1, run("OPEN " + path + " --dc --ds", "READ v -> /r|3"));
        }

        [Fact]
        public void updateNameRenamesKeepingTheValue()
        {
            // The element names change, the Value attributes stay, and |1 limits the change to the
            // second match.
            Assert.Contains("<r><new Value=\"x\" /><new Value=\"y\" /></r>",
                edit("<r><old Value=\"x\" /><old Value=\"y\" /></r>", "UPDATE NAME /r/old -> new"));
            Assert.Contains("<r><old Value=\"x\" /><new Value=\"y\" /></r>",
                edit("<r><old Value=\"x\" /><old Value=\"y\" /></r>", "UPDATE NAME /r/old|1 -> new"));
        }

        [Fact]
        public void updateValueSetsEveryMatchOrOne()
        {
            Assert.Contains("<r><a>z</a><a>z</a></r>", edit("<r><a>x</a><a>y</a></r>", "UPDATE VALUE /r/a -> z"));
            // A value containing markup becomes a child element.
            Assert.Contains("<r><a>x</a><a><i>z</i></a></r>", edit("<r><a>x</a><a>y</a></r>", "UPDATE VALUE /r/a|1 -> <i>z</i>"));
            // This reuses a.xml left by the edit calls above; a path with no match fails.
            Assert.Equal(1, run("OPEN " + Path.Combine(dir, "a.xml") + " --dc --ds", "UPDATE VALUE /r/none -> z"));
        }

        [Fact]
        public void deleteRemovesEveryMatchOrOne()
        {
            Assert.Contains("<r><b /></r>", edit("<r><a /><b /><a /></r>", "DELETE /r/a"));
            Assert.Contains("<r><a>1</a><b /></r>", edit("<r><a>1</a><b /><a>2</a></r>", "DELETE /r/a|1"));
            Assert.Equal(1, run("OPEN " + Path.Combine(dir, "a.xml") + " --dc --ds", "DELETE /r/none"));
        }

        [Fact]
        public void existCountsHereOrInAnotherFile()
        {
            string other = write("other.xml", "<o><v/><v/><v/></o>");
            // EXIST stores the match count: 2 here and 3 in the other file.
            string xml = edit("<r><a/><a/><n/><m/></r>",
                "EXIST here -> /r/a",
                "EXIST there -> /o/v FROMFILE " + other + " --dc",
                "UPDATE VALUE /r/n -> $here",
                "UPDATE VALUE /r/m -> $there");
            Assert.Contains("<n>2</n><m>3</m>", xml);
        }

        [Fact]
        public void logAndCommentShowAVariable()
        {
            // LOG output starts with a tab, a # line is printed with $name expanded, and a LOG
            // inside a false IF prints nothing.
            string output = console("READ name -> world", "LOG hello $name", "# comment $name", "IF 1 == 2", "LOG hidden", "ENDIF");
            Assert.Contains("\thello world", output);
            Assert.Contains(" comment world", output);
            Assert.DoesNotContain("hidden", output);
        }

        [Fact]
        public void errorStopsTheRunOutsideASkippedBlock()
        {
            string path = write("b.xml", "<r><a>1</a></r>");
            // An ERROR inside a skipped IF does nothing; an ERROR outside one stops the run before
            // SAVE, so b.xml keeps 1.
            Assert.Contains("<a>2</a>", edit("<r><a>1</a></r>", "IF 1 == 2", "ERROR not here", "ENDIF", "UPDATE VALUE /r/a -> 2"));
            Assert.Equal(1, run("OPEN " + path + " --dc --ds", "ERROR stop", "UPDATE VALUE /r/a -> 2", "SAVE"));
            Assert.Contains("<a>1</a>", File.ReadAllText(path));
        }

        [Fact]
        public void compareVersionGivesTheOrder()
        {
            // Versions compare part by part as numbers: 2 < 10 gives -1, 2 > 1 gives 1, equal
            // versions give 0, and 1.2.3 is lower than 1.2.3.0.
            string output = console("COMPAREVERSION a -> 1.2.3 1.10.0", "COMPAREVERSION b -> 2.0.0 1.9.9",
                "COMPAREVERSION c -> 1.2.3 1.2.3", "COMPAREVERSION d -> 1.2.3 1.2.3.0", "LOG [$a $b $c $d]");
            Assert.Contains("[-1 1 0 -1]", output);
        }

        [Fact]
        public void expressionsComputeJoinTrimAndCompare()
        {
            // 2 * 3 + 1 is 7, so * binds first. + joins text, - E2 drops the last two characters
            // (abcd), - B2 drops the first two (cdef), and - B10 on twelve characters leaves kl.
            // Conditions give true or false, and "Paris - Nord" stays literal.
            string output = console(
                "READ a -> 2 * 3 + 1",
                "READ b -> ab + cd + ef",
                "READ c -> abcdef - E2",
                "READ d -> abcdef - B2",
                "READ e -> abcdefghijkl - B10",
                "READ f -> (x == x) && (y != z)",
                "READ g -> (abc CONTAINS d) || (1 == 2)",
                "READ h -> (x != y) && (abc CONTAINS b)",
                "READ i -> x == y",
                "READ j -> Paris - Nord",
                "LOG [$a $b $c $d $e $f $g $h $i $j]");
            Assert.Contains("[7 abcdef abcd cdef kl true false true false Paris - Nord]", output);
        }

        [Fact]
        public void logFileReceivesTheRun()
        {
            string path = write("a.xml", "<r/>");
            Assert.Equal(0, run("OPEN " + path + " --dc --ds", "SAVE"));
            // UpdateXmlFiles.log is read from the working directory, and the OPEN line is logged
            // with its flags under [Command].
            Assert.Contains(File.ReadAllLines("UpdateXmlFiles.log"),
                line => line.Contains("[Command]") && line.EndsWith("Open file: " + path + " --dc --ds"));
        }

        [Fact]
        public void aFileOnAShareIsEditedLikeALocalOne()
        {
            const string share = @"\\127.0.0.1\share\Galmevia\cfg\app.config";
            Directory.CreateDirectory("/127.0.0.1/share/Galmevia/cfg");
            try {
                File.WriteAllText("/127.0.0.1/share/Galmevia/cfg/app.config", "<r><a>1</a></r>");
                Assert.Equal(0, run("OPEN " + share + " --dc", "SAVE"));
                Assert.Equal(0, run("OPEN " + share, "UPDATE VALUE /r/a -> 2", "SAVE"));
                Assert.Contains("<a>2</a>", File.ReadAllText("/127.0.0.1/share/Galmevia/cfg/app.config"));
                Assert.NotEmpty(Directory.GetFiles("/Galmevia/Archives/127.0.0.1/cfg", "app.config_*"));
            }
            finally {
                // These folders lie outside dir, so Dispose does not remove them; finally removes
                // them even when an assertion fails.
                Directory.Delete("/127.0.0.1", true);
                Directory.Delete("/Galmevia/Archives/127.0.0.1", true);
            }
        }
    }
}
