/*
 * Finds a setupapi device log and pulls out the messages that explain a failed driver install
 * started by an MSI action. AnalyzeAndPrint chooses the log file and stores its path in
 * setupapiFile. It then calls AnalyzeSetupApi, which uses FindFailingSectionMessages to scan the
 * log from the bottom for sections whose header names the driver, and passes each section to
 * ProcessFailingSectionMessages. That method rebuilds the nested {...} blocks of a section with a
 * stack and keeps only the blocks that logged a warning or error. setupapiFile must be set before
 * FindFailingSectionMessages runs, and found sections build up in the sections field across calls
 * on one instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrotro.MSILogAnalyzer
{
    public class SetupApiLogAnalyzer
    {
        public StreamReader file;
        /// <summary>
        /// Sections found by FindFailingSectionMessages; created once in the constructor and never
        /// cleared, so every call appends to and returns this same list.
        /// </summary>
        List<List<String>> sections;
        public string fullFileContent = "";
        /// <summary>
        /// Path of the setupapi log to read; AnalyzeAndPrint sets it, and
        /// FindFailingSectionMessages opens it without checking it.
        /// </summary>
        public string setupapiFile = "";

        public SetupApiLogAnalyzer()
        {
            sections = new List<List<String>>();
        }

        /// <summary>
        /// Walks the log from its last line to its first and gathers lines into failedMessages; an
        /// exit-status line clears that buffer, and a section header naming the driver turns the
        /// buffer into a section in file order. The driver base name is the part before the first
        /// dot, so "oem12.inf" matches headers containing "oem12". When a start time is given, the
        /// scan stops at the first section end, seen from the bottom, that is earlier than that
        /// time.
        /// </summary>
        public List<List<String>> FindFailingSectionMessages(string driverName, string actionStartDateTimeStr)
        {
            DateTime actionStartDateTime = new DateTime();
            // If parsing fails, TryParse leaves actionStartDateTime at DateTime.MinValue, which no
            // end time precedes, so the time cut-off never triggers.
            DateTime.TryParse(actionStartDateTimeStr, out actionStartDateTime);

            List<String> failedMessages = new List<String>();
            file = new StreamReader(setupapiFile);

            foreach (string line in File.ReadLines(setupapiFile).Reverse())
            {
                if (!line.Equals("\r\n"))
                {
                    //reset the failed message list if we see sections passed
                    if (line.Contains("<<<  [Exit status:"))
                    {
                        // Reading backwards, this drops the lines buffered so far, which lie below
                        // this line in the file; the exit-status line itself is then added further
                        // down.
                        failedMessages.Clear();
                    }

                    //stop once we reach sections that ended before the action started
                    if (line.Contains("<<<  Section end"))
                    {
                        // The time is the text between "Section end " and the next period, so any
                        // fractional seconds are dropped; DateTime.Parse throws if that text is
                        // not a date.
                        DateTime endDateTime = DateTime.Parse(Util.FindToken(line, "Section end ", "."));
                        if (String.IsNullOrEmpty(actionStartDateTimeStr) == false)
                        {
                            // The full date and time are compared, so any section that ended
                            // before the action started stops the scan.
                            if (DateTime.Compare(endDateTime, actionStartDateTime) < 0)
                            {
                                break;

                            }

                        }

                    }

                    // Every line that reaches here is buffered, including the exit-status and
                    // section-end lines tested just above.
                    failedMessages.Add(line);
                    // A section header for the driver: read backwards, the buffer now holds this
                    // header plus everything below it back to the last clear.
                    if (line.Contains(">>>  [") && line.Contains(driverName.Substring(0, driverName.IndexOf("."))))
                    {
                        // Reverses the buffer in place so the copy reads in file order with the
                        // header first; the buffer itself is not cleared here.
                        failedMessages.Reverse();
                        List<String> messages = new List<String>();

                        foreach (string m in failedMessages)
                        {
                            messages.Add(m);
                        }

                        // A copy is stored so later changes to the buffer do not alter sections
                        // already collected.
                        sections.Add(messages);
                    }

                }//end line valid for processing
            }
            if (file != null)
            {
                file.Close();
            }
            return sections;

        }

        /// <summary>
        /// Runs the setupapi analysis only when the failing action's data contains INF in any case
        /// and a driver file name can be pulled from it. The search folder comes from a single
        /// command-line argument: the folder itself, or the folder of MSILogFile when the argument
        /// is a file. Any other argument count leaves the folder empty. The first setupapi.dev.*
        /// file found anywhere below it is used, otherwise the default Windows path.
        /// </summary>
        public void AnalyzeAndPrint(MsiErrorInfo eInfo, string[] args, string MSILogFile)
        {
            List<String> setupApiMessages = new List<String>();
            if (!String.IsNullOrEmpty(eInfo.ActionData) && eInfo.ActionData.ToUpper().Contains("INF"))
            {
                string driverInput = Util.FindDriverName(eInfo.ActionData);

                if (String.IsNullOrEmpty(driverInput) == false)
                {
                    string inputpath = "";
                    if (args.Length == 1)
                    {
                        if (Directory.Exists(args[0]))
                        {
                            inputpath = args[0];
                        }
                        else if (File.Exists(args[0]))
                        {
                            // Everything before the last backslash, e.g. "C:\logs\setup.log" gives
                            // "C:\logs".
                            inputpath = MSILogFile.Substring(0, MSILogFile.LastIndexOf(@"\"));
                        }
                    }

                    //first we need to see if we have a setupapi file at that directory

                    String[] foundLog = Directory.GetFiles(inputpath, "setupapi.dev.*", SearchOption.AllDirectories);
                    string mySetupApiFile = "";
                    if (foundLog.Length > 0)
                    {
                        // GetFiles promises no order, so when there are several matches, which one
                        // comes first depends on the file system.
                        mySetupApiFile = foundLog[0];
                        Console.WriteLine("Found setup api log " + mySetupApiFile);
                        setupapiFile = mySetupApiFile;

                    }
                    else
                    {
                        //set to the default location
                        mySetupApiFile = @"C:\Windows\Inf\setupapi.dev.log";

                        Console.WriteLine("Analyzing setup api log " + mySetupApiFile);
                        setupapiFile = mySetupApiFile;
                    }

                    if (!String.IsNullOrEmpty(setupapiFile))
                    {
                        // The start time is turned back into text here and parsed again inside
                        // FindFailingSectionMessages.
                        setupApiMessages = AnalyzeSetupApi(driverInput, eInfo.ActionStartTime.ToString());
                        if (setupApiMessages != null && setupApiMessages.Count > 0)
                        {
                            Util.PrintSetupApiLogAnalysis(setupApiMessages);
                        }
                        else
                        {
                            Console.WriteLine();
                            Util.PrintInfo("Log Analyzer could not identify the issue in setupapi log file. Kindly check manually.", "", ConsoleColor.Red, ConsoleColor.Yellow);
                        }

                    }
                    else
                    {
                        Util.PrintInfo("Couldn't found setupapi.dev.log file.Exiting...", "", ConsoleColor.Red, ConsoleColor.Black);
                    }

                }//end driverinput is not null




            }
        }

        /// <summary>
        /// Joins the warning and error lines of every collected section, one section after another.
        /// It returns null rather than an empty list when no driver section was found, and
        /// AnalyzeAndPrint checks for that.
        /// </summary>
        public List<String> AnalyzeSetupApi(string driverInput, string actionStartTime)
        {

            List<List<String>> failedSectionMessages = FindFailingSectionMessages(driverInput, actionStartTime);
            if (failedSectionMessages != null && failedSectionMessages.Count > 0)
            {

                List<String> finalFailedMessages = new List<string>();
                //now we have separate list of messages.
                foreach (List<String> messagelist in failedSectionMessages)
                {
                    finalFailedMessages.AddRange(ProcessFailingSectionMessages(messagelist));
                }




                return finalFailedMessages;
            }
            else
            {
                //no setupapi messages found
                return null;
            }

        }

        /// <summary>
        /// Rebuilds the nesting of {...} blocks in one section and returns the lines of blocks that
        /// logged a warning ("!  ") or an error ("!!!"). The caller's list is reversed in place, so
        /// a block's exit line comes before its body and its opening line comes last. The exit line
        /// pushes the block and creates its record, body lines go to the block on top of the stack,
        /// and the opening line pops it. A popped block with exit code zero is dropped, and blocks
        /// that are never closed stay in the result.
        /// </summary>
        public List<String> ProcessFailingSectionMessages(List<string> failedMessages)
        {
            List<string> finalfailedMessages = new List<string>();
            //okay we have to reverse the failedmessages...the first line is the failure reason

            failedMessages.Reverse();

            // Name of the block now receiving lines; it keeps its value across iterations and is
            // reset from the stack top when a block closes.
            string blockName = "";
            //declare stack
            Stack stack = new Stack();
            // Keyed by block name, so a later exit line with the same name replaces the earlier
            // record.
            Dictionary<string, SetupApiBlock> listOfBlocks = new Dictionary<string, SetupApiBlock>();
            string topMostBlock = "";

            foreach (string line in failedMessages)
            {
                SetupApiBlock mySetupApiBlock = new SetupApiBlock();

                // An exit line needs both braces and " EXIT" in any case; the "Restarting Devices"
                // exit line is ignored, so it opens no block.
                if (line.Contains("{") && line.Contains("}") && line.ToUpper().Contains(" EXIT"))
                {
                    if (!line.Contains("{Restarting Devices exit}"))
                    {
                        blockName = "";
                        int exitIndex = 0;
                        // There are three ways to cut the name. Up to the first dash after "{",
                        // e.g. "{Core Device Install - X} exit(0x0)" gives "Core Device Install".
                        // Otherwise up to a colon that comes before EXIT. Otherwise up to EXIT
                        // itself, e.g. "{Select Best Driver exit(0x0)}" gives "Select Best
                        // Driver".
                        if (line.Contains("-"))
                        {
                            blockName = line.Substring(line.IndexOf("{") + 1,
                                line.IndexOf("-", line.IndexOf("{")) - line.IndexOf("{") - 1).Trim();
                        }

                        else if (line.Contains(":"))
                        {
                            // Both searches start at "{", so a colon or EXIT earlier in the line,
                            // such as in a timestamp, is skipped.
                            exitIndex = line.ToUpper().IndexOf("EXIT", line.IndexOf("{"));
                            int colonIndex = line.IndexOf(":", line.IndexOf("{"));
                            if (colonIndex < exitIndex)
                            {
                                blockName = line.Substring(line.IndexOf("{") + 1,
                                    (line.IndexOf(":", line.IndexOf("{")) - line.IndexOf("{") - 1)).Trim();
                            }
                            else
                            {
                                blockName = line.Substring(line.IndexOf("{") + 1,
                                    (line.ToUpper().IndexOf("EXIT") - line.IndexOf("{") - 1)).Trim();

                            }
                        }
                        else
                        {
                            blockName = line.Substring(line.IndexOf("{") + 1,
                                (line.ToUpper().IndexOf("EXIT") - line.IndexOf("{") - 1)).Trim();

                        }

                        stack.Push(blockName);
                        mySetupApiBlock.blockName = blockName;
                        mySetupApiBlock.blockMessages.Add(line);
                        // FindExitCode takes the first hex or decimal number in the line, e.g.
                        // "0x00000000" from "exit(0x00000000)"; a line with no number stores
                        // "Unknown".
                        mySetupApiBlock.exitCode = Util.FindExitCode(line);

                        //since we have an exit, we can add this to the dictionary as a new block
                        if (listOfBlocks.ContainsKey(blockName))
                        {
                            listOfBlocks.Remove(blockName);
                        }

                        listOfBlocks.Add(blockName, mySetupApiBlock);
                    }//end!restart
                }
                else
                {
                    // When the stack is empty, topMostBlock keeps its previous value.
                    if (stack.Count > 0)
                    {
                        topMostBlock = (String)stack.Peek();

                    }


                    if (!String.IsNullOrEmpty(blockName))
                    {
                        //add the line to the top most block
                        if (blockName.Equals(topMostBlock))
                        {
                            listOfBlocks[topMostBlock].blockMessages.Add(line);
                            if (line.Contains("!  ") || line.Contains("!!!"))
                            {
                                listOfBlocks[topMostBlock].warningOrErrorFound = true;
                            }
                        }

                    }

                    //look for a close statement here...and remove from stack and go one
                    if (!String.IsNullOrEmpty(blockName) && line.Contains(blockName) && line.Contains("{") && line.Contains("}") && !line.ToUpper().Contains("EXIT"))
                    {
                        // A non-exit brace line that contains the current name is that block's
                        // opening line, so the block is complete.
                        blockName = (String)stack.Pop();

                        // The stored code is read as hex: "0x00000000" and "00000000" both give 0,
                        // and a block with that code is dropped even if it logged warnings.
                        if (Convert.ToInt32(listOfBlocks[blockName].exitCode, 16) == 0)
                        {
                            listOfBlocks.Remove(blockName);
                        }

                        if (stack.Count > 0)
                        {
                            // The enclosing block becomes current again so its remaining lines are
                            // captured.
                            blockName = (String)stack.Peek();
                        }
                        else
                        {
                            blockName = "";
                        }


                    }
                }

            }//end iteration through messages

            foreach (var pair in listOfBlocks)
            {
                //we'll only save blocks that found warnings
                if (pair.Value.warningOrErrorFound)
                {
                    // At this point each kept block's lines are still in reversed order.
                    finalfailedMessages.AddRange(pair.Value.blockMessages);

                }

            }

            //reverse the order back to original
            finalfailedMessages.Reverse();
            // After the reverse, each block's lines read top to bottom as in the file, and the
            // order of the blocks is flipped as well.
            return finalfailedMessages;
        }//end processfailingsectionmessages

    }
}
