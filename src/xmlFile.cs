/*
 * Applies rule-driven edits to one XML file at a time. open archives the original once, works on a
 * copy under a Temp folder in Program Files, checks that copy's signature and loads it into an
 * XmlDocument. The command methods (create, read, updateName, updateValue, delete, exist,
 * compareVersion) each take a rule string, expand $variables and simple expressions through
 * evaluate, select nodes by XPath and change the document or store a result in the shared variable
 * table. IF/ELSE/ENDIF and FOR/ENDFOR keep their state in stacks, so commands inside a false
 * branch return at once. save writes the document back to the Temp copy and re-signs it, consuming
 * the flag that open pushed.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

#endregion

namespace UpdateXmlFiles {
    internal class xmlFile {
        /// <summary>
        /// Full path of the original file most recently opened. archive, copyTmp and save all
        /// derive their paths from it, so it must be set by open before they run.
        /// </summary>
        private string _currentFilename = String.Empty;
        private XmlDocument _doc;
        /// <summary>
        /// Every original path opened successfully by this instance; being a set, reopening the
        /// same file adds nothing. Returned by getFileList.
        /// </summary>
        private HashSet<string> _filenameList = new HashSet<string>();
        private XmlNamespaceManager _nsmgr;
        private XmlNode _root;
        /// <summary>
        /// Shared signature wrapper used to check a file before loading and to sign it after
        /// saving.
        /// </summary>
        private FileSignatureLibWrapper fslw;
        private LoggerManager logger = LoggerManager.getInstance();
        /// <summary>
        /// Script variables by name, without the leading $. Values are stored as strings and
        /// substituted textually by replaceVarByVal. The constructor seeds "null" with an empty
        /// value.
        /// </summary>
        private Dictionary<string, string> _vars = new Dictionary<string, string>();
        /// <summary>
        /// One entry per IF or FOR being run. Every command first peeks at the top and does nothing
        /// when it is false, which is how a false branch or a finished loop body is skipped.
        /// </summary>
        private Stack<bool> conditionsStack = new Stack<bool>();
        /// <summary>
        /// "IF" or "FOR" for every opened block, including those opened inside a skipped branch, so
        /// each ENDIF or END FOR can be matched against the block it closes.
        /// </summary>
        private Stack<string> conditionsInstructionStack = new Stack<string>();
        /// <summary>
        /// Raw rule text of each running FOR, kept so endForCondition can re-run its step and
        /// condition.
        /// </summary>
        private Stack<string> forConditionArgs = new Stack<string>();
        /// <summary>
        /// One entry per open call, true when "--ds" asked for no signing. save pops it to decide
        /// whether to sign the saved copy.
        /// </summary>
        private Stack<bool> ArgSignStack = new Stack<bool>();
        /// <summary>
        /// Number of IF or FOR blocks entered while the current branch was already being skipped.
        /// While it is above zero, ELSE and END instructions only unwind this count and leave
        /// conditionsStack alone.
        /// </summary>
        private int level;

        /// <summary>
        /// Each instance, including those created for FROMFILE reads, gets the shared signature
        /// wrapper and loads the library if it is not loaded yet. A load failure is only logged, so
        /// construction still succeeds.
        /// </summary>
        public xmlFile()
        {
            fslw = FileSignatureLibWrapper.getInstance();
            string libraryname = "RialtoFileSignature.dll";
            if (fslw.IsLoaded()) {
                logger.log("Library already loaded: " + libraryname, LogType.Info, LogOutput.All);
            }
            else {
                if (!fslw.LoadLibrary(libraryname)) {
                    logger.log("Couldn't load library: " + libraryname, LogType.Error, LogOutput.All);
                }
                else {
                    logger.log("Library: " + libraryname + " loaded", LogType.Info, LogOutput.File);
                }
            }
            // Lets a script write $null to substitute an empty string.
            _vars.Add("null", "");
        }

        /// <summary>
        /// Rule form: "path [--dc] [--ds]". "--dc" skips the signature check of the copy and "--ds"
        /// makes save skip signing. The path is evaluated, so it may contain $variables. The order
        /// is: archive and copy to Temp, check the copy's signature, then load the copy, so the
        /// original is never read by the XML parser.
        /// </summary>
        public bool open(string rule)
        {
            bool bypassCheckSign = false;
            bool bypassSign = false;
            
            // Inside a false branch the file is not opened and the call counts as a success.
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            logger.log("Open file: " + evaluate(rule), LogType.Command, LogOutput.All);

            // Splitting on " --" gives the path first and then one element per flag. More than two
            // flags is rejected as malformed.
            string[] args = rule.Split(new[] { " --" }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length > 3) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return false;
            }

            for (int i = 0; i < args.Length - 1; i++) {
                switch (args[i + 1].Trim()) {
                    case "dc":
                        bypassCheckSign = true;
                        break;
                    case "ds":
                        bypassSign = true;
                        break;
                    default:
                        logger.log("", LogType.ResultNok, LogOutput.All);
                        logger.log("Argument unknown - ignored", LogType.Warning, LogOutput.All);
                        break;
                }
            }

            // Pushed before the path is validated. save pops this value, so each open is expected
            // to be followed by one save.
            ArgSignStack.Push(bypassSign);

            // An empty result from evaluate, for example a path that is only $null, stops the
            // command with false.
            _currentFilename = evaluate(args[0].Trim());
            if (_currentFilename == String.Empty) {
                return false;
            }

            if (!File.Exists(_currentFilename)) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("File not found : " + _currentFilename, LogType.Error, LogOutput.All);
                return false;
            }

            // The temporary copy mirrors the source location under ProgramFiles\Galmevia\Temp, so
            // two files with the same name in different folders do not collide.
            string localPath = getLocalPath(_currentFilename);
            string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Galmevia\\Temp\\" + localPath;

            // copyTmp also archives the original when no Temp copy exists yet.
            if (!copyTmp(tempPath)) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Failed to copying file in temp directory", LogType.Error, LogOutput.All);
                return false;
            }

            // The check runs on the Temp copy, which on a later open may already hold edits saved
            // by an earlier save.
            if (!bypassCheckSign) {
                string src = tempPath + Path.GetFileName(_currentFilename);
                if (!fslw.CheckFile(src)) {
                    logger.log("ERROR", LogType.ResultError, LogOutput.All);
                    logger.log(_currentFilename, LogType.Error, LogOutput.All);
                    logger.log("Wrong file signature, please resign and restart", LogType.Error, LogOutput.All);
                    return false;
                }
            }

            // Same path that copyTmp wrote: Temp folder plus getLocalPath plus the file name.
            string tmpfile = tempPath + Path.GetFileName(_currentFilename);

            _doc = new XmlDocument();
            _root = null;

            StreamReader reader = null;
            try {
                // Passing true lets a byte order mark override Encoding.Default. The UTF-8 files
                // written by save, which carry a mark, are therefore read back as UTF-8.
                reader = new StreamReader(tmpfile, System.Text.Encoding.Default, true);
                _doc.Load(reader);
            }
            catch (FileNotFoundException) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Configuration file not found", LogType.Fatal, LogOutput.All);
                return false;
            }
            catch (Exception ex) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log(ex.Message, LogType.Error, LogOutput.All);
                return false;
            }
            finally {
                if (reader != null) {
                    reader.Close();
                }
            }
            _root = _doc.DocumentElement;
            // The manager is created empty apart from the prefixes XmlNamespaceManager always
            // defines, and every SelectNodes call in this class uses it.
            _nsmgr = new XmlNamespaceManager(_doc.NameTable);

            // Recorded only after the document loaded without error.
            _filenameList.Add(_currentFilename);
            
            logger.log("OK", LogType.ResultOk, LogOutput.All);
            return true;
        }

        /// <summary>
        /// Copies the current original into archivePath, overwriting any copy of the same name. The
        /// name is the file name plus "_" and the month, day, year, hour and minute joined by
        /// underscores, so two archives within the same minute share one name. archivePath is
        /// joined to the file name without a separator, so it must end with a backslash, as
        /// getLocalPath's result does.
        /// </summary>
        public bool archive(string archivePath)
        {
            if (archivePath == String.Empty || _currentFilename == String.Empty) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                return false;
            }

            string dateTime = DateTime.Now.ToString("MM_dd_yyyy_HH_mm");
            string fileToArchive = archivePath + Path.GetFileName(_currentFilename) + "_" + dateTime;

            try {
                Directory.CreateDirectory(archivePath);
                if (fileToArchive == String.Empty) {
                    logger.log("Archive directory not found : " + fileToArchive, LogType.Error, LogOutput.All);
                    return false;
                }
                // Copies from the original path, not from the Temp copy, so the archive holds the
                // file as it was before any edit.
                File.Copy(_currentFilename, fileToArchive, true);
            }
            catch (Exception ex) {
                logger.log(ex.Message, LogType.Error, LogOutput.All);
                return false;
            }

            // A copy that reported no error but is still missing counts as a failure.
            if (!File.Exists(fileToArchive)) {
                logger.log("File not found : " + fileToArchive, LogType.Error, LogOutput.All);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ensures a working copy of the current file exists in tmpPath, which must end with a
        /// backslash. When the copy is already there, nothing is archived or copied, so repeated
        /// opens of one file keep working on the same edited copy until deleteTempDirectory removes
        /// it.
        /// </summary>
        public bool copyTmp(string tmpPath)
        {
            string fileToTemp = tmpPath + Path.GetFileName(_currentFilename);

            try {
                Directory.CreateDirectory(tmpPath);
                if (!File.Exists(fileToTemp)) {
                    string localPath = getLocalPath(_currentFilename);
                    // The archive folder mirrors the Temp layout, using the same relative path
                    // from getLocalPath.
                    string archivePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Galmevia\\Archives\\" + localPath;
                    // The first copy to Temp is refused when archiving fails, so a file is not
                    // edited without a backup.
                    if (!archive(archivePath)) {
                        logger.log("ERROR", LogType.ResultError, LogOutput.All);
                        logger.log("Failed to archive file", LogType.Error, LogOutput.All);
                        return false;
                    }
                    File.Copy(_currentFilename, fileToTemp, true);
                }
            }
            catch (Exception ex) {
                logger.log(ex.Message, LogType.Error, LogOutput.All);
                return false;
            }

            // Final existence check covers both the fresh copy and one left by an earlier run.
            if (!File.Exists(fileToTemp)) {
                logger.log("File not found : " + fileToTemp, LogType.Error, LogOutput.All);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the relative folder used under Temp and Archives. For a UNC path with an IPv4
        /// host, this is the host followed by the text after "Galmevia", with the file name
        /// removed. For a local path it is the full path of the parent folder, without the drive's
        /// colon, plus a backslash, so local files in same-named folders do not share one folder.
        /// </summary>
        public string getLocalPath(string path)
        {
            if (path.StartsWith("\\\\")) {
                GroupCollection match = Regex.Match(path, @"([0-9]+.[0-9]+.[0-9]+.[0-9]+).*Galmevia(.*)").Groups;
                if (match.Count != 3) {
                    return String.Empty;
                }

                String ip = match[1].Value;
                String trackpath = match[2].Value;
                string tmpPath = ip + trackpath;
                return tmpPath.Replace(Path.GetFileName(path), "");
            }
            else {
                DirectoryInfo parentDirectory = Directory.GetParent(path);
                // Example: "D:\Data\App\config.xml" has the parent "D:\Data\App", which becomes
                // "D\Data\App\".
                String tmpPath = parentDirectory.FullName.Replace(":", "") + "\\";
                return tmpPath;
            }
        }

        /// <summary>
        /// Writes the document to the Temp copy of the current file, not to the original. Unless
        /// the matching open had "--ds", it then signs the copy in place and checks the new
        /// signature. It succeeds at once inside a false branch or when no document has been
        /// loaded.
        /// </summary>
        public bool save()
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            // No loaded document means nothing to write, which is treated as success.
            if (_root == null) {
                return true;
            }

            if (_currentFilename == String.Empty) {
                return false;
            }

            string localPath = getLocalPath(_currentFilename);
            string fullPath = Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles) + "\\Galmevia\\Temp\\" + localPath
                + Path.GetFileName(_currentFilename);
            
            logger.log("Save file: " + fullPath, LogType.Command, LogOutput.All);
            try {
                // The old copy is removed first, then the document is written as UTF-8.
                // Encoding.UTF8 writes a byte order mark, which open uses to detect the encoding.
                File.Delete(fullPath);

                StreamWriter sw = new StreamWriter(fullPath, false, Encoding.UTF8);
                _doc.Save(sw);
                sw.Close();

                logger.log("OK", LogType.ResultOk, LogOutput.All);
            }
            catch (Exception ex) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("File couldn't be saved", LogType.Error, LogOutput.All);
                logger.log(ex.Message, LogType.Error, LogOutput.All);
                return false;
            }

            // Pops the flag pushed by the matching open. A false value means signing was not
            // bypassed.
            if (ArgSignStack.Pop() == false) {
                logger.log("Sign file:", LogType.Command, LogOutput.All);
                // Signs in place, with the same path as source and destination, then verifies the
                // result with the same check open uses.
                if (!fslw.SignFile(fullPath, fullPath)) {
                    logger.log("ERROR", LogType.ResultError, LogOutput.All);
                    logger.log("File couldn't be signed", LogType.Error, LogOutput.All);
                    return false;
                }
                logger.log("OK", LogType.ResultOk, LogOutput.All);

                logger.log("Check signature:", LogType.Command, LogOutput.All);
                if (!fslw.CheckFile(fullPath)) {
                    logger.log("ERROR", LogType.ResultError, LogOutput.All);
                    logger.log("File check unsuccesful", LogType.Error, LogOutput.All);
                    return false;
                }
                logger.log("OK", LogType.ResultOk, LogOutput.All);
                logger.log("", LogType.Info, LogOutput.Console);
            }

            return true;
        }

        /// <summary>
        /// Removes the whole Temp tree with every working copy from every opened file. A missing
        /// folder is reported as a failure.
        /// </summary>
        public bool deleteTempDirectory()
        {
            string tmpPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Galmevia\\Temp\\";

            if (Directory.Exists(tmpPath)) {
                try {
                    Directory.Delete(tmpPath, true);
                }
                catch (Exception e) {
                    logger.log(e.Message, LogType.Error, LogOutput.All);
                    return false;
                }
            }
            else {
                logger.log("Temp directory not found: " + tmpPath, LogType.Error, LogOutput.All);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the live set, so later opens remain visible to the caller.
        /// </summary>
        public HashSet<string> getFileList()
        {
            return _filenameList;
        }

        /// <summary>
        /// Starts an IF block. The condition is evaluated and must produce text that bool.TryParse
        /// accepts, such as "true" or "False". The result becomes the new top of conditionsStack,
        /// and commands run only while it is true.
        /// </summary>
        public bool ifCondition(string condition)
        {
            // Pushed before the skip check, so an IF inside a skipped branch still has an entry
            // for its ENDIF to pop.
            conditionsInstructionStack.Push("IF");

            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                // The nested IF pushes nothing on conditionsStack, so the outer false stays on top
                // and the whole nested block is skipped.
                level++; /* inner if instructions skip */
                return true;
            }

            logger.log("IF: " + condition, LogType.Command, LogOutput.All);

            bool conditionResult = false;
            // Example: with $n set to "3", "$n > 2" becomes "3 > 2", which DataTable computes as
            // "true".
            bool parsed = bool.TryParse(evaluate(condition), out conditionResult);

            // Pushed even when parsing failed, since TryParse then leaves false, so an unreadable
            // condition skips its block while the call still returns false.
            conditionsStack.Push(conditionResult);
            
            if (parsed) {
                if (conditionResult) {
                    logger.log("TRUE", LogType.ResultInfo, LogOutput.All);
                }
                else {
                    logger.log("FALSE", LogType.ResultInfo, LogOutput.All);
                }
                logger.addTab(1);
                return true;
            }
            else {
                logger.log("Error", LogType.ResultError, LogOutput.All);
                logger.log("Can't evaluate the expression - consider false", LogType.Error, LogOutput.All);
            }
            return false;
        }

        /// <summary>
        /// Inverts the top of conditionsStack, so a true IF branch becomes skipped and a false one
        /// becomes active. An ELSE belonging to an IF that was never evaluated, because level is
        /// above zero, changes nothing.
        /// </summary>
        public bool elseCondition()
        {
            if (level != 0) { /* skip only imbricated if instruction */
                return true;
            }

            conditionsStack.Push(!conditionsStack.Pop());

            logger.removeTab(1);
            logger.log("ELSE", LogType.Info, LogOutput.All);
            logger.addTab(1);

            return true;
        }

        /// <summary>
        /// Closes an IF. The instruction stack is checked first, so an ENDIF that meets a FOR, or
        /// no open block, fails before any other state changes.
        /// </summary>
        public bool endIfCondition()
        {
            
            if(!checkConditionsInstructionStack("IF")) {
                return false;
            }
            // Closing an IF that was entered while skipping only lowers level, since that IF
            // pushed nothing on conditionsStack.
            if (level != 0) {
                level--; /* finish to skip inner if instructions */
                return true;
            }

            conditionsStack.Pop();
            
            logger.removeTab(1);
            logger.log("ENDIF", LogType.Info, LogOutput.All);
            
            return true;
        }

        /// <summary>
        /// Rule form: "init; condition; step", for example "i=0; $i &lt; 3; i=$i + 1". The init
        /// value is stored as written, without evaluation, and the condition decides whether the
        /// body runs. Only forCondition pushes onto conditionsStack for the loop; repeating the
        /// body is up to the caller through endForCondition.
        /// </summary>
        public bool forCondition(string rule)
        {
            conditionsInstructionStack.Push("FOR");

            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                level++; /* inner for instructions skip */
                return true;
            }

            logger.log("FOR: " + rule, LogType.Info, LogOutput.All);

            // Saved before the rule is validated; endForCondition re-reads the top entry on every
            // END FOR.
            forConditionArgs.Push(rule);
            string[] splitCondition = rule.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            
            if (splitCondition.Length != 3) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return false;
            }

            // The init part is split on "=" into a name and a value; "i=0" stores "0" under "i".
            string[] tmpConditionSplit = splitCondition[0].Trim().Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
            setVar(tmpConditionSplit[0].Trim(), tmpConditionSplit[1].Trim());
            
            bool conditionResult = false;
            bool parsed = bool.TryParse(evaluate(splitCondition[1].Trim()), out conditionResult);
            
            // A false first evaluation makes the body skipped, like a false IF.
            conditionsStack.Push(conditionResult);
            
            if (parsed) {
                logger.addTab(1);
                return true;
            }
            else {
                logger.log("Error", LogType.ResultError, LogOutput.All);
                logger.log("Can't evaluate the expression " + splitCondition[1].Trim() + " - consider false", LogType.Error, LogOutput.All);
            }
            return false;
        }

        /// <summary>
        /// Runs the step and re-tests the condition of the innermost FOR. It returns 0 when the
        /// condition still holds, 1 when the loop ended or was only being skipped, and -1 when the
        /// block stack does not match. With the example in forCondition, i goes 0, 1, 2, 3; the
        /// calls see "1 &lt; 3" and "2 &lt; 3" and return 0, then "3 &lt; 3" is false and they
        /// return 1.
        /// </summary>
        public int endForCondition()
        {
            // A FOR entered while skipping has no saved rule and no conditionsStack entry, so
            // closing it only pops the instruction entry and lowers level.
            if (level != 0) {
                if(!checkConditionsInstructionStack("FOR")) {
                    return -1;
                }
                level--; /* finish to skip inner for instructions */
                return 1;
            }

            string[] tmpForConditionArgs = forConditionArgs.Peek().Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            bool resultCondition = false;
            string tmpVarName = tmpForConditionArgs[0].Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
            string tmpResult;
            // A step of "i=$i + 1" splits into two parts and only the right side is evaluated. A
            // step without "=" is evaluated as a whole.
            string[] tmpStepSplit = tmpForConditionArgs[2].Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);

            if (tmpStepSplit.Length == 2) {
                tmpResult = evaluate(tmpStepSplit[1].Trim());
            }
            else {
                tmpResult = evaluate(tmpForConditionArgs[2].Trim());
            }

            // The step's result replaces the loop variable before the condition is re-tested, so
            // the test always sees the new value.
            setVar(tmpVarName, tmpResult);
            Boolean.TryParse(evaluate(tmpForConditionArgs[1].Trim()), out resultCondition);
            // Returning 0 leaves the FOR entries on conditionsInstructionStack, conditionsStack
            // and forConditionArgs in place, so the next END FOR finds the same loop again.
            if (resultCondition) {
                return 0;
            }

            if(!checkConditionsInstructionStack("FOR")) {
                return -1;
            }
            
            // Only when the loop ends are its condition entry and its saved rule removed.
            conditionsStack.Pop();
            forConditionArgs.Pop();
            logger.removeTab(1);
            logger.log("END FOR", LogType.Info, LogOutput.All);

            return 1;
        }

        /// <summary>
        /// Pops the innermost open block and checks that it is of the kind being closed. Both an
        /// empty stack and a different kind report an error and return false; the entry is popped
        /// even when it does not match.
        /// </summary>
        public bool checkConditionsInstructionStack(string instr)
        {
            if (conditionsInstructionStack.Count == 0) {
                logger.log("Error", LogType.Fatal, LogOutput.All);
                logger.log("Unexpected END" + instr + " instruction", LogType.Error, LogOutput.All);
                return false;
            }

            string instructionPop = conditionsInstructionStack.Pop();

            if (instructionPop != instr) {
                logger.log("Error", LogType.Fatal, LogOutput.All);
                logger.log("Missing END" + instructionPop + " instruction", LogType.Error, LogOutput.All);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rule form: "xpath -&gt; &lt;xml fragment&gt; [--f|--n]". The fragment is parsed into a
        /// separate XmlDocument and a deep copy is appended as the last child of every node the
        /// XPath selects. Without a flag, a target that already has a direct child with the same
        /// name makes the user confirm on the console. "--f" appends without checking and "--n"
        /// silently skips such targets.
        /// </summary>
        public bool create(string rule)
        {
            XmlDocument newNodeXmlDocument = new XmlDocument();
            XmlNode newXmlNode = null;
            XmlNodeList nodes = null;
            XmlNodeList nodesChild = null;
            bool firstNode = true;
            bool add = true;

            bool force = false;
            bool noConfirm = false;

            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            if (_root == null) {
                return false;
            }

            logger.log("CREATE: " + evaluate(rule), LogType.Command, LogOutput.All);

            // Splitting on "->" must give exactly two parts: the XPath on the left, the fragment
            // and its flag on the right.
            string[] rulesCreate = rule.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
            if (rulesCreate.Length != 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return false;
            }

            // At most one flag is accepted after the fragment.
            string[] rulesSplitted = rulesCreate[1].Split(new[] { " --" }, StringSplitOptions.RemoveEmptyEntries);
            if (rulesSplitted.Length > 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return false;
            }

            if (rulesSplitted.Length == 2) {
                switch (rulesSplitted[1].Trim()) {
                    case "f":
                        force = true;
                        break;
                    case "n":
                        noConfirm = true;
                        break;
                    default:
                        logger.log("", LogType.ResultNok, LogOutput.All);
                        logger.log("Argument unknown - ignored", LogType.Warning, LogOutput.All);
                        break;
                }
            }

            try {
                // The fragment goes through evaluate before parsing, so $variables inside it are
                // substituted; text that is not well-formed XML stops the command.
                newNodeXmlDocument.LoadXml(evaluate(rulesSplitted[0].Trim()));
                newXmlNode = newNodeXmlDocument.DocumentElement;
            }
            catch (Exception ex) {
                logger.log("Error", LogType.ResultError, LogOutput.All);
                logger.log("Can't create the new node", LogType.Error, LogOutput.All);
                logger.log(rulesSplitted[0].Trim(), LogType.Error, LogOutput.All);
                logger.log(ex.Message, LogType.Error, LogOutput.All);
                return false;
            }

            try {
                nodes = _root.SelectNodes(evaluate(rulesCreate[0].Trim()), _nsmgr);
            }
            catch (Exception ex) {
                logger.log("Error", LogType.ResultError, LogOutput.All);
                logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                logger.log(evaluate(rulesCreate[0].Trim()), LogType.Error, LogOutput.All);
                logger.log(ex.Message, LogType.Error, LogOutput.All);
                return false;
            }

            // An XPath that selects nothing fails the whole command.
            if (nodes.Count == 0) {
                logger.log("NOK", LogType.ResultNok, LogOutput.All);
                logger.log("404 - Node not found for the XPath: " + evaluate(rulesCreate[0].Trim()), LogType.Error,
                    LogOutput.All);
                return false;
            }

            for (int i = 0; i < nodes.Count; i++) {
                add = true;
                firstNode = true;

                // Only direct children are compared, by qualified name, so a same-named element
                // deeper in the subtree does not count.
                if (!force) {
                    nodesChild = nodes[i].ChildNodes;
                    for (int j = 0; j < nodesChild.Count; ++j) {
                        if (nodesChild[j].Name == newXmlNode.Name) {
                            firstNode = false;
                        }
                    }

                    if (!firstNode) {
                        if (!noConfirm) {
                            string response = String.Empty;
                            logger.log("NOK", LogType.ResultNok, LogOutput.All);
                            logger.log("The node " + newXmlNode.Name + " already exist", LogType.Warning,
                                LogOutput.All);
                            logger.log("Create anyway ? (Y/N)", LogType.Info, LogOutput.All);
                            // Asks again until the answer is Y or N in any case; the answer is
                            // written only to the log file.
                            do {
                                response = Console.ReadLine();
                                response = response.ToUpper();
                            }
                            while (response != "Y" && response != "N");
                            logger.log("answer: " + response, LogType.Info, LogOutput.File);

                            if (response.Equals("N")) {
                                add = false;
                            }
                            if (response.Equals("Y")) {
                                add = true;
                            }
                        }
                        else {
                            add = false;
                        }
                    }
                }

                if (add) {
                    try {
                        // The new node belongs to another document, so it must be imported into
                        // the target's document before it can be appended; one copy is imported
                        // per target.
                        XmlNode importedNode = nodes[i].OwnerDocument.ImportNode(newXmlNode, true);
                        nodes[i].AppendChild(importedNode);
                    }
                    catch (Exception ex) {
                        logger.log("Error", LogType.ResultError, LogOutput.All);
                        logger.log(ex.Message, LogType.Error, LogOutput.All);
                        return false;
                    }
                }
            }

            logger.log("OK", LogType.ResultOk, LogOutput.All);
            return true;
        }

        /// <summary>
        /// Rule form: "var -&gt; source", which needs spaces around the arrow. A source starting
        /// with "/" is an XPath whose matched node's trimmed InnerXml is stored; any other source
        /// is evaluated as an expression. The XPath may end with "|index" to pick one match, with "
        /// FROMFILE path" to read from another file, or with "--f" to take the first match without
        /// asking.
        /// </summary>
        public bool read(string rule)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            logger.log("READ: " + rule, LogType.Command, LogOutput.All);

            string[] rules = rule.Split(new[] { " -> " }, StringSplitOptions.RemoveEmptyEntries);
            if (rules.Length != 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return false;
            }

            string result = String.Empty;
            bool noConfirm = true;

            // The test uses the trimmed source, while the splits below work on the untrimmed text.
            if (rules[1].Trim().StartsWith("/")) {
                string[] tmp1 = rules[1].Split(new[] { " FROMFILE " }, StringSplitOptions.RemoveEmptyEntries);

                if (tmp1.Length > 2) {
                    logger.log("ERROR", LogType.ResultError, LogOutput.All);
                    logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                    return false;
                }

                // FROMFILE opens the other file in a separate instance, which goes through the
                // same archive, Temp copy and signature steps and has its own variables. Only the
                // path is evaluated here, with this instance's variables.
                if (tmp1.Length == 2) {
                    logger.log("", LogType.ResultOk, LogOutput.All);
                    logger.log("{", LogType.Info, LogOutput.Console);
                    logger.addTab(1);

                    xmlFile tmpFile = new xmlFile();
                    string tmpFilePath = evaluate(tmp1[1].Trim());
                    if (!tmpFile.open(tmpFilePath)) {
                        return false;
                    }
                    
                    // The nested read stores its result under the same variable name inside the
                    // nested instance, and getDictionnaryVar then copies it out; an unset name
                    // gives an empty string.
                    bool resultRead = tmpFile.read(rules[0].Trim() + " -> " + tmp1[0].Trim());
                    result = tmpFile.getDictionnaryVar(rules[0].Trim());
                    
                    logger.removeTab(1);
                    logger.log("}", LogType.Info, LogOutput.Console);
                    if (!resultRead) {
                        logger.log("Cannot read from file: " + tmpFilePath, LogType.Error, LogOutput.All);
                        return false;
                    }

                    setVar(rules[0].Trim(), result);
                    return true;
                }

                // Splits off an optional flag. "--f" is the only known one and turns off the
                // console prompt used when several nodes match.
                string[] tmp2 = tmp1[0].Split(new[] { " --" }, StringSplitOptions.RemoveEmptyEntries);

                if (tmp2.Length > 2) {
                    logger.log("ERROR", LogType.ResultError, LogOutput.All);
                    logger.log("Two much arguments", LogType.Error, LogOutput.All);
                    return false;
                }

                if (tmp2.Length == 2) {
                    switch (tmp2[1].Trim()) {
                        case "f":
                            noConfirm = false;
                            break;
                        default:
                            logger.log("", LogType.ResultNok, LogOutput.All);
                            logger.log("Argument unknown - ignored", LogType.Warning, LogOutput.All);
                            break;
                    }
                }

                XmlNodeList nodes = null;
                // An XPath that itself uses the "|" union operator is split here, and the part
                // after the bar is taken as an index.
                string[] tmpCondition = tmp2[0].Trim().Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                if (tmpCondition.Length > 1) {
                    try {
                        nodes = _root.SelectNodes(evaluate(tmpCondition[0].Trim()), _nsmgr);
                    
                        // The index is zero-based. An index outside the matches gives a null node,
                        // so reading InnerXml throws and the general handler reports it.
                        result = nodes[Int32.Parse(evaluate(tmpCondition[1].Trim()))].InnerXml.Trim();
                    }
                    catch (XPathException ex) {
                        logger.log("Error", LogType.ResultError, LogOutput.All);
                        logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                        logger.log(evaluate(tmpCondition[0].Trim()), LogType.Error, LogOutput.All);
                        logger.log(ex.Message, LogType.Error, LogOutput.All);
                        return false;
                    }
                    catch (Exception ex) {
                        logger.log("Error", LogType.ResultError, LogOutput.All);
                        logger.log(evaluate(tmpCondition[0].Trim()) + " | " + evaluate(tmpCondition[1].Trim()), LogType.Error, LogOutput.All);
                        logger.log(ex.Message, LogType.Error, LogOutput.All);
                        return false;
                    }

                    if (nodes.Count == 0) {
                        logger.log("NOK", LogType.ResultNok, LogOutput.All);
                        logger.log("404 - Node not found for the XPath: " + tmpCondition[0].Trim(), LogType.Error,
                            LogOutput.All);
                        return false;
                    }
                }
                else {
                    try {
                        nodes = _root.SelectNodes(evaluate(tmpCondition[0].Trim()), _nsmgr);
                    }
                    catch (Exception ex) {
                        logger.log("Error", LogType.ResultError, LogOutput.All);
                        logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                        logger.log(evaluate(tmpCondition[0].Trim()), LogType.Error, LogOutput.All);
                        logger.log(ex.Message, LogType.Error, LogOutput.All);
                        return false;
                    }

                    // Without an index: no match fails, one match is read directly, and several
                    // matches need a choice.
                    switch (nodes.Count) {
                        case 0:
                            logger.log("Error", LogType.ResultError, LogOutput.All);
                            logger.log("404 - Node not found for the XPath: " + evaluate(tmpCondition[0].Trim()), LogType.Error, LogOutput.All);
                            return false;
                        case 1:
                            try {
                                result = nodes[0].InnerXml.Trim();
                            }
                            catch (Exception ex) {
                                logger.log("Error", LogType.ResultError, LogOutput.All);
                                logger.log(evaluate(tmpCondition[0].Trim()) + " | 0", LogType.Error, LogOutput.All);
                                logger.log(ex.Message, LogType.Error, LogOutput.All);
                                return false;
                            }
                            break;
                        default:
                            int choice = 0;
                            // Here a true noConfirm means the user is prompted; with "--f" it is
                            // false, choice stays 0 and the first match is read.
                            if (noConfirm) {
                                logger.log("NOK", LogType.ResultNok, LogOutput.All);
                                logger.log("Multiple node found, please select one", LogType.Warning, LogOutput.All);
                                for (int i = 0; i < nodes.Count; i++) {
                                    logger.log(i + " - <" + nodes[i].Name + " " + nodes[i].OuterXml + ">", LogType.Info,
                                        LogOutput.All);
                                }

                                bool parsed = false;
                                choice = -1;
                                // Loops until the input parses as an integer from 0 to Count - 1.
                                while (0 > choice || choice > nodes.Count - 1 || !parsed) {
                                    parsed = Int32.TryParse(Console.ReadLine(), out choice);
                                }
                                logger.log("index: " + choice, LogType.Info, LogOutput.File);
                            }

                            try {
                                result = nodes[choice].InnerXml.Trim();
                            }
                            catch (Exception ex) {
                                logger.log("Error", LogType.ResultError, LogOutput.All);
                                logger.log(evaluate(tmpCondition[0].Trim()) + " | " + choice, LogType.Error, LogOutput.All);
                                logger.log(ex.Message, LogType.Error, LogOutput.All);
                                return false;
                            }
                            break;
                    }
                }
            }
            else {
                result = evaluate(rules[1].Trim());
            }

            // Both XPath and expression results end here; the stored value is the trimmed InnerXml
            // or the evaluated text.
            setVar(rules[0].Trim(), result);
            logger.log("OK", LogType.ResultOk, LogOutput.All);
            logger.log("Read value: " + result, LogType.Info, LogOutput.All);

            return true;
        }

        /// <summary>
        /// Rule form: "xpath[|index] -&gt; newName". For each selected element, a new element with
        /// the evaluated name is appended as the last child of the same parent, carrying only the
        /// old element's "Value" attribute, and the old elements are then removed through delete
        /// with the same left side. Other attributes and child nodes are not carried over.
        /// </summary>
        public bool updateName(string rule)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            if (_root == null) {
                return false;
            }

            logger.log("UPDATE NAME: " + evaluate(rule), LogType.Command, LogOutput.All);

            string[] rules = rule.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
            if (rules.Length < 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return false;
            }

            string tagValue = String.Empty;

            // With "|index" only that match is renamed; delete receives the same "xpath|index"
            // text and removes the same position.
            string[] tmp2 = rules[0].Trim().Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            XmlNodeList nodes;
            if (tmp2.Length > 1) {
                try {
                    nodes = _root.SelectNodes(evaluate(tmp2[0].Trim()), _nsmgr);
                    XmlElement el = _doc.CreateElement(evaluate(rules[1].Trim()));
                    int i = Int32.Parse(evaluate(tmp2[1].Trim()));
                    // A match without a "Value" attribute makes GetNamedItem return null, so the
                    // command fails in the general handler.
                    tagValue = nodes[i].Attributes.GetNamedItem("Value").InnerXml;
                    el.SetAttribute("Value", tagValue);
                    nodes[i].ParentNode.AppendChild(el);
                    // Logging is switched off around the inner delete so its DELETE and OK lines
                    // do not appear under this command.
                    logger.setLevel(LoggerLevel.Off, LogOutput.All);
                    delete(rules[0]);
                    logger.setLevel(LoggerLevel.All, LogOutput.All);
                }
                catch (XPathException ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                    logger.log(evaluate(tmp2[0].Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }
                catch (Exception ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log(evaluate(tmp2[0].Trim()) + " | " + evaluate(tmp2[1].Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }

                if (nodes.Count == 0) {
                    logger.log("NOK", LogType.ResultNok, LogOutput.All);
                    logger.log("404 - Node not found for the XPath: " + evaluate(tmp2[0].Trim()), LogType.Error,
                        LogOutput.All);
                    return false;
                }
            }
            else {
                try {
                    nodes = _root.SelectNodes(evaluate(rules[0].Trim()), _nsmgr);
                    // A new element is created for each match, since one XmlElement can have only
                    // one parent.
                    for (int i = 0; i < nodes.Count; i++) {
                        XmlElement el = _doc.CreateElement(evaluate(rules[1].Trim()));

                        tagValue = nodes[i].Attributes.GetNamedItem("Value").InnerXml;

                        el.SetAttribute("Value", tagValue);
                        nodes[i].ParentNode.AppendChild(el);
                    }
                    logger.setLevel(LoggerLevel.Off, LogOutput.All);
                    delete(rules[0]);
                    logger.setLevel(LoggerLevel.All, LogOutput.All);
                }
                catch (XPathException ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                    logger.log(evaluate(rules[0].Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }
                catch (Exception ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log(evaluate(rules[0].Trim()) + " | " + evaluate(rules[1].Trim()), LogType.Error,
                        LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }

                if (nodes.Count == 0) {
                    logger.log("NOK", LogType.ResultNok, LogOutput.All);
                    logger.log("404 - Node not found for the XPath: " + evaluate(rules[0].Trim()), LogType.Error,
                        LogOutput.All);
                    return false;
                }
            }

            logger.log("OK", LogType.ResultOk, LogOutput.All);
            return true;
        }

        /// <summary>
        /// Rule form: "xpath[|index] -&gt; value". The evaluated value replaces the InnerXml of the
        /// selected node, or of every match when no index is given, so it is parsed as markup:
        /// "&lt;b&gt;1&lt;/b&gt;" becomes a child element, and text that is not well-formed fails
        /// in the general handler.
        /// </summary>
        public bool updateValue(string rule)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            if (_root == null) {
                return false;
            }

            logger.log("UPDATE VALUE: " + evaluate(rule), LogType.Command, LogOutput.All);

            string tmp1 = String.Empty;
            string tmp2 = String.Empty;
            string[] rules = rule.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
            if (rules.Length < 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return false;
            }

            // As in read, an XPath containing "|" is split here and the rest is taken as the
            // index.
            string[] tmp = rules[0].Trim().Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            XmlNodeList nodes;
            if (tmp.Length > 1) {
                try {
                    nodes = _root.SelectNodes(evaluate(tmp[0].Trim()), _nsmgr);
                    int i = Int32.Parse(evaluate(tmp[1].Trim()));
                    tmp1 = nodes[i].InnerXml;
                    tmp2 = evaluate(rules[1].Trim());
                    nodes[i].InnerXml = tmp2;
                }
                catch (XPathException ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                    logger.log(evaluate(tmp[0].Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }
                catch (Exception ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log(evaluate(tmp[0].Trim()) + " | " + evaluate(tmp[1].Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }

                if (nodes.Count == 0) {
                    logger.log("NOK", LogType.ResultNok, LogOutput.All);
                    logger.log("404 - Node not found for the XPath: " + evaluate(tmp[0].Trim()), LogType.Error,
                        LogOutput.All);
                    return false;
                }
            }
            else {
                try {
                    nodes = _root.SelectNodes(evaluate(rules[0].Trim()), _nsmgr);
                    // The value is evaluated again for each match, so every match gets the same
                    // result as long as evaluate has no side effects on the variables.
                    for (int i = 0; i < nodes.Count; i++) {
                        XmlNode node = nodes[i];
                        tmp1 = node.InnerXml;
                        tmp2 = evaluate(rules[1].Trim());
                        node.InnerXml = tmp2;
                    }
                }
                catch (XPathException ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                    logger.log(evaluate(rules[0].Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }
                catch (Exception ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log(evaluate(rules[0].Trim()) + " | " + evaluate(rules[1].Trim()), LogType.Error,
                        LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }

                if (nodes.Count == 0) {
                    logger.log("NOK", LogType.ResultNok, LogOutput.All);
                    logger.log("404 - Node not found for the XPath: " + evaluate(rules[0].Trim()), LogType.Error,
                        LogOutput.All);
                    return false;
                }
            }

            logger.log("OK", LogType.ResultOk, LogOutput.All);
            // When several nodes were updated, only the last old and new pair is logged.
            logger.log("Result: " + tmp1 + " => " + tmp2, LogType.Info, LogOutput.All);

            return true;
        }

        /// <summary>
        /// Rule form: "xpath" removes every selected node, and "xpath|index" removes only the
        /// zero-based match at that index. The rule is logged as written, before variables are
        /// substituted. Finding nothing returns false with a warning.
        /// </summary>
        public bool delete(string rule)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            if (_root == null) {
                return false;
            }
            
            logger.log("DELETE: " + rule, LogType.Command, LogOutput.All);

            string[] tmp = rule.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            XmlNodeList nodes;
            if (tmp.Length > 1) {
                try {
                    nodes = _root.SelectNodes(evaluate(tmp[0].Trim()), _nsmgr);
                    int i = Int32.Parse(evaluate(tmp[1]).Trim());
                    // RemoveAll clears the node's children and attributes before it is detached
                    // from its parent.
                    nodes[i].RemoveAll();
                    nodes[i].ParentNode.RemoveChild(nodes[i]);
                }
                catch (XPathException ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                    logger.log(evaluate(tmp[0].Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }
                catch (Exception ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }

                if (nodes.Count == 0) {
                    logger.log("NOK", LogType.ResultNok, LogOutput.All);
                    logger.log("404 - Node not found for the XPath: " + evaluate(tmp[0].Trim()), LogType.Warning,
                        LogOutput.All);
                    return false;
                }
            }
            else {
                try {
                    nodes = _root.SelectNodes(evaluate(rule.Trim()), _nsmgr);
                    for (int i = 0; i < nodes.Count; i++) {
                        nodes[i].RemoveAll();
                        nodes[i].ParentNode.RemoveChild(nodes[i]);
                    }
                }
                catch (XPathException ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                    logger.log(evaluate(rule.Trim()), LogType.Error, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }
                catch (Exception ex) {
                    logger.log("Error", LogType.ResultError, LogOutput.All);
                    logger.log(ex.Message, LogType.Error, LogOutput.All);
                    return false;
                }

                if (nodes.Count == 0) {
                    logger.log("NOK", LogType.ResultNok, LogOutput.All);
                    logger.log("404 - Node not found for the XPath: " + evaluate(rule.Trim()), LogType.Warning,
                        LogOutput.All);
                    return false;
                }
            }

            logger.log("OK", LogType.ResultOk, LogOutput.All);
            return true;
        }

        /// <summary>
        /// Rule form: "var -&gt; xpath [FROMFILE path]". Stores the number of matching nodes in var
        /// and also returns it, so 0 means no match. It returns -1 inside a false branch, with no
        /// loaded document, or for a malformed rule or bad XPath.
        /// </summary>
        public int exist(string rule)
        {
            int result = -1;

            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return result;
            }

            if (_root == null) {
                return result;
            }

            logger.log("EXIST: " + rule, LogType.Command, LogOutput.All);

            string[] rules = rule.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
            if (rules.Length != 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return result;
            }

            string[] tmp = rules[1].Split(new[] { " FROMFILE " }, StringSplitOptions.RemoveEmptyEntries);
            if (tmp.Length > 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return -1;
            }

            // The count is taken by a nested instance that opens the other file, and the result is
            // stored locally as well.
            if (tmp.Length == 2) {
                logger.log("", LogType.ResultOk, LogOutput.All);
                logger.log("{", LogType.Info, LogOutput.Console);
                logger.addTab(1);

                xmlFile tmpFile = new xmlFile();
                string tmpFilePath = evaluate(tmp[1].Trim());
                if (!tmpFile.open(tmpFilePath)) {
                    return -1;
                }

                result = tmpFile.exist(rules[0].Trim() + " -> " + tmp[0].Trim());

                logger.removeTab(1);
                logger.log("}", LogType.Info, LogOutput.Console);

                setVar(rules[0].Trim(), result.ToString());

                logger.log("OK", LogType.ResultOk, LogOutput.All);
                logger.log("Result: " + result, LogType.Info, LogOutput.All);

                return result;
            }

            try {
                XmlNodeList nodes = _root.SelectNodes(evaluate(tmp[0].Trim()), _nsmgr);

                // The count is stored as text, for example "2", so IF conditions such as "$n > 0"
                // can use it.
                result = nodes.Count;

                setVar(rules[0].Trim(), result.ToString());
            }
            catch (Exception ex) {
                logger.log("Error", LogType.ResultError, LogOutput.All);
                logger.log("Incorrect XPath", LogType.Error, LogOutput.All);
                logger.log(tmp[0].Trim(), LogType.Error, LogOutput.All);
                logger.log(ex.Message, LogType.Error, LogOutput.All);
                return result;
            }

            logger.log("OK", LogType.ResultOk, LogOutput.All);
            logger.log("Result: " + result, LogType.Info, LogOutput.All);

            return result;
        }

        /// <summary>
        /// Prints the message with variables substituted, to the console only. The logger's
        /// indentation is cleared for this line and restored afterwards, so the message is not
        /// indented by the IF or FOR depth. Inside a false branch it returns false.
        /// </summary>
        public bool log(string message)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return false;
            }

            message = replaceVarByVal(message);
            int tmpLevel = logger.getTab();
            logger.clearTab();
            logger.log("\t" + message, LogType.Elevated, LogOutput.Console);
            logger.setTab(tmpLevel);

            return true;
        }

        public bool comment(string comment)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return false;
            }

            // The first character, the comment marker in the script line, is dropped before
            // substitution; an empty comment is printed as it is.
            if (!comment.Equals("")) {
                comment = comment.Substring(1);
            }
            comment = replaceVarByVal(comment);

            logger.log(comment, LogType.Comment, LogOutput.Console);
            
            return true;
        }

        /// <summary>
        /// Logs the rule text as a fatal message and returns false when it runs. In a skipped
        /// branch it returns true without logging.
        /// </summary>
        public bool error(string rule)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return true;
            }

            logger.log(rule, LogType.Fatal, LogOutput.All);
            return false;
        }

        /// <summary>
        /// Rule form: "var -&gt; left right", with two dotted versions separated by a space after
        /// evaluation. It stores "-1", "0" or "1" in var for left lower, equal or higher. Example:
        /// "1.2.3 1.2.10" compares 1 and 1, 2 and 2, then 3 and 10, giving "-1".
        /// </summary>
        public void compareVersion(string rule)
        {
            if (conditionsStack.Count != 0 && conditionsStack.Peek() == false) {
                return;
            }

            logger.log("COMPAREVERSION: " + rule, LogType.Command, LogOutput.All);
            
            string result = "0";
            string[] versions = rule.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
            if (versions.Length != 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return;
            }

            string tmp1 = evaluate(versions[1]);
            string[] versionLeft, versionRight;

            // Exactly two space-separated versions are required after evaluation.
            string[] tmp2 = tmp1.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (tmp2.Length != 2) {
                logger.log("ERROR", LogType.ResultError, LogOutput.All);
                logger.log("Rule Malformed", LogType.Error, LogOutput.All);
                return;
            }

            versionLeft = tmp2[0].Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            versionRight = tmp2[1].Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);

            // Parts are compared as integers from left to right, and the first difference decides
            // the result.
            if (versionLeft.Length == versionRight.Length) {
                for (int k = 0; k < versionLeft.Length; k++) {
                    int left = Int32.Parse(versionLeft[k]);
                    int right = Int32.Parse(versionRight[k]);
                    if (left < right) {
                        result = "-1";
                        break;
                    }
                    if (left > right) {
                        result = "1";
                        break;
                    }
                }
            }
            else {
                // Versions with a different number of parts always give "-1", so "1.2" against
                // "1.2.0" is not reported as equal.
                result = "-1";
            }

            // The result is stored only after a successful comparison; malformed rules leave the
            // variable unchanged.
            setVar(versions[0].Trim(), result);

            logger.log("OK", LogType.ResultOk, LogOutput.All);
            logger.log("Result: " + result, LogType.Info, LogOutput.All);
        }

        /// <summary>
        /// Turns rule text into a value. It substitutes $variables, expands a leading exponent
        /// number, then picks a path: text with letters, or with three or more dot-separated
        /// numbers such as a version, goes to string handling; other text with digits is computed
        /// as arithmetic or comparison. Example: with $n equal to "3", "$n * 2" becomes "3 * 2" and
        /// then "6". Text with neither letters nor digits, and no "==" or "!=" between spaces,
        /// gives an empty string.
        /// </summary>
        private string evaluate(string exp)
        {
            exp = replaceVarByVal(exp);
            exp = exponentEvaluation(exp);
            // Version numbers such as "1.2.3" must not reach DataTable, which cannot parse them,
            // so they take the string path.
            if (Regex.IsMatch(exp, @"[a-zA-Z]") ||
                Regex.IsMatch(exp, @"\d+\.\d+\.\d+\.?\d{0,}")) {
                return computeString(exp);
            }
            else if (Regex.IsMatch(exp, @"[0-9]+")) {
                return computeNumber(exp);
            }
            else if (Regex.IsMatch(exp, @"[ ]+==[ ]+")) {
                return "true";
            }
            else if (Regex.IsMatch(exp, @"[ ]+!=[ ]+")) {
                return "false";
            }
            else {
                return String.Empty;
            }
        }

        /// <summary>
        /// Rewrites a number in exponent form at the very start of the text into plain decimal
        /// form, since the anchor limits it to the beginning. Example: "1.5e+3 &gt; 1000" becomes
        /// "1500 &gt; 1000".
        /// </summary>
        private string exponentEvaluation(string exp)
        {
            double exponent = 0;
            foreach (Match match in Regex.Matches(exp, @"^\d+\.+\d*e[\+\-]\d+")) {
                exponent = Double.Parse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture);
                exp = exp.Replace(match.Value, exponent.ToString(CultureInfo.InvariantCulture));
            }
            return exp;
        }

        /// <summary>
        /// Uses DataTable.Compute as an expression engine for arithmetic and comparisons. Booleans
        /// come back as "True" or "False" and are lowered, and a decimal comma produced by the
        /// current culture is turned into a dot. Any failure is logged and yields an empty string.
        /// </summary>
        private string computeNumber(string exp)
        {
            string result;
            DataTable datatable = new DataTable();
            // DataTable expressions use "=" for equality and "<>" for inequality, so the script's
            // operators are translated first.
            exp = exp.Replace("==", "=").Replace("!=", "<>");
            try {
                result = datatable.Compute(exp, "").ToString();
            }
            catch {
                logger.log("Error", LogType.ResultError, LogOutput.All);
                logger.log("Can't compute the expression", LogType.Fatal, LogOutput.All);
                return string.Empty;
            }
            return result.ToLower().Replace(",", "."); //Pour accepter les décimaux
        }

        /// <summary>
        /// Evaluates string expressions in three steps: parenthesized parts first, then joining and
        /// trimming with "+" and "-", then comparisons. Text starting with "/" is an XPath and
        /// skips the comparison step, so its operators are left alone.
        /// </summary>
        private string computeString(string exp)
        {
            exp = computeParenthesis(exp);
            exp = concatString(exp);
            if (!exp.StartsWith("/")) {
                exp = compareStringRecursive(exp);
            }

            return exp;
        }

        /// <summary>
        /// Each "(" followed later by ")" marks a part that is evaluated on its own and replaced in
        /// the text, with its brackets. Example: "(a + b) == ab" becomes "ab == ab".
        /// </summary>
        private string computeParenthesis(string exp)
        {
            string tmpResult = String.Empty;
            string[] split1 = exp.Split(new[] { "(" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in split1) {
                if (s.Contains(")")) {
                    string[] split2 = s.Split(new[] { ")" }, StringSplitOptions.RemoveEmptyEntries);
                    tmpResult = computeString(split2[0]);
                    // Every occurrence of the same parenthesized text is replaced by its result at
                    // once.
                    exp = exp.Replace("(" + split2[0] + ")", tmpResult);
                }
            }
            return exp;
        }

        /// <summary>
        /// Works on tokens separated by single spaces. "x + y" joins two tokens into "xy", and "x -
        /// Bn" or "x - En" trims characters as described below. After each replacement the text is
        /// split again and the index moves back two places, so the joined token can join the next
        /// one: "a + b + c" becomes "ab + c" and then "abc".
        /// </summary>
        private string concatString(string exp)
        {
            string reqExp = string.Empty;
            string tmpResult = string.Empty;
            string[] condition;
            int i = 0;

            do {
                // Split on single spaces without removing empties, so double spaces produce empty
                // tokens that never match an operator.
                condition = exp.Split(' ');
                if (condition[i] == "+") {
                    reqExp = condition[i - 1] + " " + condition[i] + " " + condition[i + 1];
                    tmpResult = condition[i - 1] + condition[i + 1];
                    exp = exp.Replace(reqExp, tmpResult);
                    i -= 2; /* to avoid residual string */
                }
                else if (condition[i] == "-" && (condition[i + 1][0] == 'B' || condition[i + 1][0] == 'E')) {
                    reqExp = condition[i - 1] + " " + condition[i] + " " + condition[i + 1];
                    // "- Bn" and "- En" trim characters from a string: "Bn" removes the first n
                    // characters and "En" the last n, so "abcdef - B2" gives "cdef" and
                    // "abcdef - E2" gives "abcd". Any other "x - y" is left as written.
                    if (condition[i + 1][0] == 'B') {
                        tmpResult = condition[i - 1].Substring(Int32.Parse(condition[i + 1].Substring(1)),
                            condition[i - 1].Length - Int32.Parse(condition[i + 1].Substring(1)));
                    }
                    else if (condition[i + 1][0] == 'E') {
                        tmpResult = condition[i - 1].Substring(0,
                            condition[i - 1].Length - Int32.Parse(condition[i + 1].Substring(1)));
                    }
                    exp = exp.Replace(reqExp, tmpResult);
                    i -= 2; /* to avoid residual string */
                }
                i += 1;
            } while (i + 1 < condition.Length);
            return exp;
        }

        private string concatStringRecursive(string exp)
        {
            string[] array = exp.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            int number = occurence(exp, "+");
            if (number == 0) {
                return exp;
            }
            else {
                return array[0] + concatStringRecursive(exp.Replace(array[0] + " + ", ""));
            }
        }

        private int occurence(string value, string search)
        {
            int x = value.IndexOf(search);
            if (x == -1) {
                return 0;
            }
            else {
                return occurence(value.Remove(x, search.Length), search) + 1;
            }
        }

        private string compareString(string exp)
        {
            bool tmp;
            string reqExp = string.Empty;
            string tmpResult = string.Empty;
            string[] condition;
            int i = 0;
            do {
                condition = exp.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (condition[i] == "==") {
                    reqExp = condition[i - 1] + " == " + condition[i + 1];
                    if (bool.TryParse(condition[i - 1], out tmp)
                        && bool.TryParse(condition[i + 1], out tmp)) {
                        tmpResult = computeNumber(reqExp);
                        exp = exp.Replace(reqExp, tmpResult);
                    }
                    if (!bool.TryParse(condition[i - 1], out tmp)
                        && !bool.TryParse(condition[i + 1], out tmp)) {
                        if (condition[i - 1] == condition[i + 1]) {
                            exp = exp.Replace(reqExp, "true");
                        }
                        else {
                            exp = exp.Replace(reqExp, "false");
                        }
                    }
                    i -= 2; /* to avoid residual string */
                }
                else if (condition[i] == "!=") {
                    reqExp = condition[i - 1] + " != " + condition[i + 1];
                    if (bool.TryParse(condition[i - 1], out tmp)
                        && bool.TryParse(condition[i + 1], out tmp)) {
                        tmpResult = computeNumber(reqExp);
                        exp = exp.Replace(reqExp, tmpResult);
                    }
                    if (!bool.TryParse(condition[i - 1], out tmp)
                        && !bool.TryParse(condition[i + 1], out tmp)) {
                        if (condition[i - 1] != condition[i + 1]) {
                            exp = exp.Replace(reqExp, "true");
                        }
                        else {
                            exp = exp.Replace(reqExp, "false");
                        }
                    }
                    i -= 2; /* to avoid residual string */
                }
                i += 1;
            } while (i + 1 < condition.Length);
            return exp;
        }

        /// <summary>
        /// Evaluates comparisons and logic on plain text. The text is split at the first operator;
        /// everything after it is evaluated recursively and becomes the right operand, so operators
        /// combine from right to left. Example: "true &amp;&amp; abc == abc" evaluates "abc == abc"
        /// to "true", then "true &amp;&amp; true" gives "true". Results are "true" or "false"; a
        /// boolean and a non-boolean operand on the same operator give an empty string.
        /// </summary>
        private string compareStringRecursive(string exp)
        {
            string result = string.Empty;
            // The capturing group keeps the operators in the result: "x == y" splits into "x ",
            // "==" and " y".
            string[] array = Regex.Split(exp, @"(&&|\|\||!=|==|CONTAINS)");

            // No operator means the text is already a value and is returned unchanged.
            if (array.Length == 1) {
                return exp;
            }
            if (array.Length > 1) {
                switch (array[1]) {
                    case "CONTAINS":
                        // CONTAINS is an ordinal, case-sensitive substring test: "abcdef CONTAINS
                        // cd" gives "true".
                        result = compareStringRecursive(exp.Replace(array[0] + "CONTAINS", ""));
                        array[0] = array[0].Trim();
                        result = result.Trim();
                        if (isValidStringOp(array[0], result)) {
                            bool resultT = array[0].Contains(result);
                            return resultT.ToString().ToLower();
                        }
                        break;
                    case "==":
                        result = compareStringRecursive(exp.Replace(array[0] + "==", ""));
                        array[0] = array[0].Trim();
                        result = result.Trim();
                        if (isValidStringOp(array[0], result)) {
                            bool resultT = array[0] == result;
                            return resultT.ToString().ToLower();
                        }
                        break;
                    case "!=":
                        result = compareStringRecursive(exp.Replace(array[0] + "!=", ""));
                        array[0] = array[0].Trim();
                        result = result.Trim();
                        if (isValidStringOp(array[0], result)) {
                            bool resultT = array[0] != result;
                            return resultT.ToString().ToLower();
                        }
                        break;
                    case "||":
                        result = compareStringRecursive(exp.Replace(array[0] + "||", ""));
                        array[0] = array[0].Trim();
                        result = result.Trim();
                        if (isValidStringOp(array[0], result)) {
                            // OR and AND are computed from the already evaluated right side, so
                            // both sides are always evaluated.
                            bool resultT = (Boolean.Parse(array[0])) ? true : Boolean.Parse(result);
                            return resultT.ToString().ToLower();
                        }
                        break;
                    case "&&":
                        result = compareStringRecursive(exp.Replace(array[0] + "&&", ""));
                        array[0] = array[0].Trim();
                        result = result.Trim();
                        if (isValidStringOp(array[0], result)) {
                            bool resultT = (Boolean.Parse(array[0]))
                                ? Boolean.Parse(result)
                                : false;
                            return resultT.ToString().ToLower();
                        }
                        break;
                    default:
                        return string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// True when both operands parse as booleans or neither does, so a string is never compared
        /// with a boolean.
        /// </summary>
        private bool isValidStringOp(string lOperand, string rOperand)
        {
            bool tmpBool;
            if (bool.TryParse(lOperand, out tmpBool) ^
                bool.TryParse(rOperand, out tmpBool)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Replaces each $name found by searchVars with its stored value, one occurrence per name
        /// found, in order. Example: with n equal to "3", "$n + $n" yields "n" twice and becomes "3
        /// + 3". Names not in the table stay as written, including the $.
        /// </summary>
        public string replaceVarByVal(string exp)
        {
            List<String> vars = searchVars(exp);
            foreach (string var in vars) {
                exp = ReplaceFirst(exp, "$" + var, _vars[var]);
            }
            return exp;
        }

        /// <summary>
        /// Only the first occurrence is replaced, so repeated names need one entry each in the list
        /// from searchVars.
        /// </summary>
        private string ReplaceFirst(string text, string search, string replace)
        {
            int pos = text.IndexOf(search);
            if (pos < 0) {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        /// <summary>
        /// Finds the variables used in the text, in order of appearance and with repeats. Each
        /// piece after a $ is matched against all stored names, and the longest name that starts
        /// the piece wins: with "i" and "id" defined, "$id" resolves to "id", not to "i" followed
        /// by "d".
        /// </summary>
        private List<string> searchVars(string exp)
        {
            int indexDol = exp.IndexOf('$');
            string tmp = string.Empty;
            string tmpVar = string.Empty;
            List<string> vars = new List<string>();

            if (indexDol != -1) {
                tmp = exp.Substring(indexDol);
                // Everything before the first $ is dropped, and splitting on $ gives one piece per
                // reference, such as "i < " from "$i < 3".
                string[] split = tmp.Split(new[] { '$' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string s in split) {
                    foreach (KeyValuePair<string, string> dic in _vars) {
                        if (s.StartsWith(dic.Key)) {
                            if (!tmpVar.Equals(String.Empty)) {
                                if (tmpVar.Length < dic.Key.Length) {
                                    tmpVar = dic.Key;
                                }
                            }
                            else {
                                tmpVar = dic.Key;
                            }
                        }
                    }
                    if (tmpVar != String.Empty) {
                        vars.Add(tmpVar);
                    }
                    tmpVar = String.Empty;
                }
            }

            return vars;
        }

        /// <summary>
        /// Adds a new variable or overwrites an existing one; names are case-sensitive dictionary
        /// keys.
        /// </summary>
        private void setVar(String key, String var)
        {
            if (_vars.ContainsKey(key)) {
                if (_vars[key] != var) {
                    _vars[key] = var;
                }
            }
            else {
                _vars.Add(key, var);
            }
        }

        /// <summary>
        /// Returns the stored value, or an empty string for an unknown name; read uses it to fetch
        /// a result from a nested instance.
        /// </summary>
        private string getDictionnaryVar(String var)
        {
            if (_vars.ContainsKey(var)) {
                return _vars[var];
            }
            return String.Empty;
        }

        private bool getBool(string str)
        {
            bool tmpBool;
            Boolean.TryParse(str, out tmpBool);
            return tmpBool;
        }
    }
}
