/*
 * Reads a script given as the only argument and runs its lines through runScript, where every
 * command acts on the same xmlFile object. Only if the whole script succeeds does Main copy the
 * Temp copies of the files that xmlFile lists over their originals. A copy that fails marks the
 * run as failed, but the remaining files are still copied. deleteTempDirectory runs in every case
 * after a script has run, and the exit code is 0 for success and 1 otherwise.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace UpdateXmlFiles {
    /// <summary>
    /// Runs a rules script, one command a line, through one xmlFile, then copies each edited file
    /// over its original when the run succeeded and clears Temp in any case.
    /// </summary>
    internal class Program {
        public static int Main(string[] args)
        {
            // Both argument checks return 1 before the logger or xmlFile is created.
            if (args.Length != 1) {
                Console.WriteLine("Usage: UpdateXmlFiles.exe SCRIPT");
                return 1;
            }
            if (!File.Exists(args[0])) {
                Console.WriteLine("Script not found: " + args[0]);
                return 1;
            }

            LoggerManager logger = LoggerManager.getInstance();
            xmlFile file = new xmlFile();
            // ReadAllLines splits on \n, \r\n or \r, so a script joined with "\n" arrives as
            // separate lines.
            bool success = runScript(file, File.ReadAllLines(args[0]), logger);
            if (success) {
                foreach (string filename in file.getFileList()) {
                    // The path is ProgramFiles + \Galmevia\Temp\ + getLocalPath(filename) + file
                    // name; the getLocalPath part lets x/conf/c.xml and y/conf/c.xml keep separate
                    // copies, as the tests require.
                    string tmpFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Galmevia\\Temp\\"
                                     + file.getLocalPath(filename) + Path.GetFileName(filename);
                    logger.log("Copy file: " + filename, LogType.Command, LogOutput.All);
                    try {
                        // Overwrites the original; a failure here does not stop the loop, so files
                        // earlier in the list may already be replaced.
                        File.Copy(tmpFile, filename, true);
                        logger.log("OK", LogType.ResultOk, LogOutput.All);
                    }
                    catch (Exception ex) {
                        logger.log("ERROR", LogType.ResultError, LogOutput.All);
                        logger.log(ex.Message, LogType.Error, LogOutput.All);
                        success = false;
                    }
                }
            }
            // Runs after a failed script or copy too, so no Temp folder is left behind either way.
            file.deleteTempDirectory();
            return success ? 0 : 1;
        }

        /// <summary>
        /// Runs the lines in order and stops at the first command that fails. ENDFOR goes back to
        /// the line after its FOR while the loop goes on.
        /// </summary>
        private static bool runScript(xmlFile file, string[] lines, LoggerManager logger)
        {
            // Holds the index of each open FOR line, with the innermost on top.
            Stack<int> forLines = new Stack<int>();
            for (int i = 0; i < lines.Length; i++) {
                // Trimming allows indented lines; an empty trimmed line is skipped.
                string line = lines[i].Trim();
                if (line == String.Empty) {
                    continue;
                }

                // file.comment gets the whole line, including the #.
                if (line.StartsWith("#")) {
                    file.comment(line);
                    continue;
                }

                // The keyword is the text up to the first space and the rule is the trimmed rest;
                // "READ one -> /r/a|1" gives "READ" and "one -> /r/a|1", and "SAVE" gives "SAVE"
                // with an empty rule.
                string keyword = line.Split(' ')[0];
                string rule = line.Substring(keyword.Length).Trim();
                // The second word joins the keyword, so "UPDATE VALUE /r/a -> 2" becomes "UPDATE
                // VALUE" with rule "/r/a -> 2"; any other second word falls to the default case.
                if (keyword == "UPDATE") {
                    string kind = rule.Split(' ')[0];
                    keyword += " " + kind;
                    rule = rule.Substring(kind.Length).Trim();
                }
                bool ok = true;
                try {
                    switch (keyword) {
                        case "OPEN":
                            ok = file.open(rule);
                            break;
                        case "SAVE":
                            ok = file.save();
                            break;
                        case "IF":
                            ok = file.ifCondition(rule);
                            break;
                        case "ELSE":
                            ok = file.elseCondition();
                            break;
                        case "ENDIF":
                            ok = file.endIfCondition();
                            break;
                        case "FOR":
                            // The FOR's index is pushed before forCondition runs, so a matching
                            // ENDFOR can jump back to it.
                            forLines.Push(i);
                            ok = file.forCondition(rule);
                            break;
                        case "ENDFOR":
                            // A result of 0 sets i to the FOR's index, and the loop's i++ then
                            // resumes at the line after the FOR, so the FOR line is not run again;
                            // 1 pops the finished loop; -1 fails. If 0 comes back with no FOR
                            // pushed, Peek throws InvalidOperationException and the catch fails
                            // the run.
                            int result = file.endForCondition();
                            if (result == 0) {
                                i = forLines.Peek();
                            }
                            else if (result == 1) {
                                forLines.Pop();
                            }
                            ok = result != -1;
                            break;
                        case "CREATE":
                            ok = file.create(rule);
                            break;
                        case "READ":
                            ok = file.read(rule);
                            break;
                        case "UPDATE NAME":
                            ok = file.updateName(rule);
                            break;
                        case "UPDATE VALUE":
                            ok = file.updateValue(rule);
                            break;
                        case "DELETE":
                            ok = file.delete(rule);
                            break;
                        case "EXIST":
                            // The results of EXIST, LOG and COMPAREVERSION are not checked, so
                            // only an exception makes them stop the run.
                            file.exist(rule);
                            break;
                        case "LOG":
                            file.log(rule);
                            break;
                        case "ERROR":
                            ok = file.error(rule);
                            break;
                        case "COMPAREVERSION":
                            file.compareVersion(rule);
                            break;
                        default:
                            // i + 1 is the 1-based line in the file, counting blank and comment
                            // lines; the run stops, so Main copies nothing back.
                            logger.log("Unknown command at line " + (i + 1) + ": " + line, LogType.Error, LogOutput.All);
                            return false;
                    }
                }
                catch (Exception ex) {
                    // An exception from any command ends the run the same way as a command
                    // returning false.
                    logger.log("ERROR", LogType.ResultError, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }
                // Later lines are not run, including any SAVE.
                if (!ok) {
                    return false;
                }
            }
            // Reached only when every line has passed.
            return true;
        }
    }
}
