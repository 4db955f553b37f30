/*
 * Runs a command-line import of an Excel file into a database table. ProcessArguments turns the
 * switches into a CmdArguments object, and the chain of checks behind RequirementsValid decides
 * whether to go on. Main then builds the connection settings and an ExcelDB importer, routes the
 * importer's message and exception events to the console or to an appended log file, and starts
 * the import. The static _ErrorOutput path picks where all output goes. It is set only after
 * validation, so anything reported while parsing or validating always goes to the console.
 */
using System;
using System.IO;
using System.Text;
using ExcelToDB;

namespace ExcelToDatabase
{
    /// <summary>
    /// Holds the parsed command-line switches; the constructor's defaults stand for any switch that
    /// is not given.
    /// </summary>
    public class CmdArguments
    {
        #region Properties

        public bool Help
        { get; set; }

        public string SVRName
        { get; set; }

        public string DBName
        { get; set; }

        public string TBLName
        { get; set; }

        public string FileName
        { get; set; }

        public string USRName
        { get; set; }

        public string Password
        { get; set; }

        public bool X_Header
        { get; set; }

        public bool TrnctTBL
        { get; set; }

        public int X_StartRow
        { get; set; }

        public int X_EndRow
        { get; set; }

        /// <summary>
        /// False once XStartRow or XEndRow was given a value that is not a number.
        /// </summary>
        public bool X_RowsValid
        { get; set; }

        public string ErrorOutput
        { get; set; }

        #endregion

        public CmdArguments()
        {
            X_Header = true;
            TrnctTBL = true;
            // -1 marks a row limit that was not given; XStartEndRowValid and the constructor
            // choice in Main both test for it.
            X_StartRow = -1;
            X_EndRow = -1;
            X_RowsValid = true;
        }
    }

    public class Program
    {
        /// <summary>
        /// Log file path. While it is null, WriteMessage and WriteError write to the console;
        /// WriteToFile resets it to null when the file cannot be written.
        /// </summary>
        private static string _ErrorOutput = null;

        static void Main(string[] args)
        {
            // When help was asked for, the help text has already been printed and parsing stopped
            // at that switch, so Main returns without validating.
            CmdArguments Arguments = ProcessArguments(args);
            if (Arguments.Help)
            {
                return;
            }
            if(!RequirementsValid(Arguments))
            {
                WriteMessage("Not all requirements were fulfilled, Exiting Import.");
                return;
            }
            _ErrorOutput = Arguments.ErrorOutput;
            SvrDbInfo SettingsForConnection = new SvrDbInfo(Arguments.SVRName, Arguments.DBName, Arguments.TBLName);
            ConnectionString SQLConnection = null;
            // When no USRName switch was given, the constructor without credentials is used and
            // any Password is ignored.
            if(Arguments.USRName == null)
            {
                SQLConnection = new ConnectionString(SettingsForConnection, 30);
            }
            else
            {
                SQLConnection = new ConnectionString(SettingsForConnection, 30, Arguments.USRName, Arguments.Password);
            }
            ExcelDB ExcelToDatabasecls = null;
            // Picks the ExcelDB constructor from the row limits. Neither given (both -1) uses the
            // four-argument form; /XEndRow:10 alone passes the end row together with X_Header. Any
            // start row of 1 or more, e.g. /XStartRow:3 /XEndRow:10, passes both rows and no
            // X_Header. A start of 0 counts as not given, because the test is below 1.
            if (Arguments.X_StartRow < 1 && Arguments.X_EndRow < 1)
            {
                ExcelToDatabasecls = new ExcelDB(Arguments.FileName, SQLConnection, Arguments.TrnctTBL, Arguments.X_Header);
            }
            else if (Arguments.X_StartRow < 1 && Arguments.X_EndRow >= 1)
            {
                ExcelToDatabasecls = new ExcelDB(Arguments.FileName, SQLConnection, Arguments.TrnctTBL, Arguments.X_Header, Arguments.X_EndRow);
            }
            else
            {
                ExcelToDatabasecls = new ExcelDB(Arguments.FileName, SQLConnection, Arguments.TrnctTBL, Arguments.X_StartRow, Arguments.X_EndRow);
            }
            // Both handlers must be attached before ReadExcelIntoDatabase, or events raised during
            // the import would not be routed to output.
            ExcelToDatabasecls.ExceptionEvnt += new ExcelDB.ExceptionDelegate(ExcelToDatabasecls_ExceptionEvnt);
            ExcelToDatabasecls.MessageEvnt += new ExcelDB.MessageDelegate(ExcelToDatabasecls_MessageEvnt);
            ExcelToDatabasecls.ReadExcelIntoDatabase();
        }

        static void ExcelToDatabasecls_MessageEvnt(ExcInfo_EventArgs args)
        {
            WriteMessage(args.Message);
        }

        static void ExcelToDatabasecls_ExceptionEvnt(ExcError_EventArgs args)
        {
            WriteError(args.Error);
        }

        /// <summary>
        /// Writes the exception message followed by its stack trace. An exception built here and
        /// never thrown has a null StackTrace, so that part is just an empty line.
        /// </summary>
        static void WriteError(Exception Exc)
        {
            StringBuilder outputMessage = new StringBuilder();
            outputMessage.AppendLine(Exc.Message);
            outputMessage.AppendLine(Exc.StackTrace);
            if (_ErrorOutput != null)
            {
                WriteToFile(outputMessage.ToString());
            }
            else
            {
                Console.Error.Write(outputMessage.ToString());
            }
            outputMessage = null;
        }

        /// <summary>
        /// Sends a plain message to the log file when one is set, and otherwise to standard output,
        /// not standard error.
        /// </summary>
        static void WriteMessage(string Message)
        {
            if (_ErrorOutput != null)
            {
                WriteToFile(Message + Environment.NewLine);
            }
            else
            {
                Console.WriteLine(Message);
            }
        }

        static void WriteToFile(string Message)
        {
            StreamWriter outputMessageFile = null;
            try
            {
                // Opens in append mode, so several runs add to the same log. Text is written as
                // given; each message and error already ends its line.
                outputMessageFile = new StreamWriter(_ErrorOutput, true);
                outputMessageFile.Write(Message);
            }
            catch (Exception ex)
            {
                // Clearing the path first makes WriteError report this failure on standard error
                // and keeps it from calling back into WriteToFile. Every later message also goes
                // to the console.
                _ErrorOutput = null;
                WriteError(ex);
            }
            finally
            {
                if (outputMessageFile != null)
                {
                    outputMessageFile.Close();
                    outputMessageFile.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads every argument in order and fills a CmdArguments object. A help switch stops
        /// parsing at once, so later arguments are never read.
        /// </summary>
        static CmdArguments ProcessArguments(string[] args)
        {
            CmdArguments Arguments = new CmdArguments();
            string ArgumentUpper, ArgumentValue;
            int Position;
            foreach (string ArgumentVal in args)
            {
                ArgumentUpper = ArgumentVal.ToUpper();
                // "/?" is compared as given, while "/HELP" is compared upper-cased, so any casing
                // of /help matches.
                if (ArgumentVal == "/?" || ArgumentUpper == "/HELP")
                {
                    Arguments.Help = true;
                    DisplayHelp();
                    return Arguments;
                }
                // Splits at the first colon when there is one, and only otherwise at the first
                // equals sign. "/FileName:C:\a.xls" gives the value "C:\a.xls". "/DBName=a:b"
                // splits at the colon, so its key becomes "/DBNAME=A".
                Position = 0;
                if(ArgumentUpper.Contains(":"))
                {
                    Position = ArgumentVal.IndexOf(":");
                }
                else if (ArgumentUpper.Contains("="))
                {
                    Position = ArgumentVal.IndexOf("=");
                }
                // With no separator, Position stays 0 and the value is the argument minus its
                // first character, while the key stays the whole upper-cased argument.
                ArgumentValue = ArgumentVal.Substring(Position + 1, ArgumentVal.Length - Position - 1);
                // Each keyword is matched with Contains on the upper-cased part before the
                // separator, so a value never sets a property. A later argument overwrites an
                // earlier one.
                if (Position > 0) ArgumentUpper = ArgumentUpper.Substring(0, Position);
                if (ArgumentUpper.Contains("SVRNAME"))
                {
                    Arguments.SVRName = ArgumentValue;
                }
                if (ArgumentUpper.Contains("DBNAME"))
                {
                    Arguments.DBName = ArgumentValue;
                }
                if (ArgumentUpper.Contains("TBLNAME"))
                {
                    Arguments.TBLName = ArgumentValue;
                }
                if (ArgumentUpper.Contains("FILENAME"))
                {
                    Arguments.FileName = ArgumentValue;
                }
                if (ArgumentUpper.Contains("USRNAME"))
                {
                    Arguments.USRName = ArgumentValue;
                }
                if (ArgumentUpper.Contains("PASSWORD"))
                {
                    Arguments.Password = ArgumentValue;
                }
                if (ArgumentUpper.Contains("XHEADER"))
                {
                    // The comparison is case-sensitive: only exactly "T" gives true. "t", "True"
                    // or an empty value turns the header flag off.
                    Arguments.X_Header = ArgumentValue == "T";
                }
                // Same exact "T" rule as XHeader; any other value turns truncation off.
                if (ArgumentUpper.Contains("TRNCTTBL"))
                {
                    Arguments.TrnctTBL = ArgumentValue == "T";
                }
                if (ArgumentUpper.Contains("ERROROUTPUT"))
                {
                    Arguments.ErrorOutput = ArgumentValue;
                }
                try
                {
                    if (ArgumentUpper.Contains("XSTARTROW"))
                    {
                        // Convert.ToInt32 throws on text that is not a number or that overflows
                        // Int32, and the catch below handles it.
                        Arguments.X_StartRow = Convert.ToInt32(ArgumentValue);
                    }
                }
                catch
                {
                    // A bad number is reported and parsing continues; X_RowsValid then stops the
                    // import in XStartEndRowValid.
                    WriteError(new ArgumentException("XStartRow is not a valid int32"));
                    Arguments.X_RowsValid = false;
                }
                try
                {
                    if (ArgumentUpper.Contains("XENDROW"))
                    {
                        Arguments.X_EndRow = Convert.ToInt32(ArgumentValue);
                    }
                }
                catch
                {
                    // Same handling as XStartRow; either failure leaves X_RowsValid false for the
                    // rest of the run.
                    WriteError(new ArgumentException("XEndRow is not a valid int32"));
                    Arguments.X_RowsValid = false;
                }
            }
            return Arguments;
        }

        /// <summary>
        /// Writes straight to the console rather than through WriteMessage, so help never goes to
        /// the log file.
        /// </summary>
        static void DisplayHelp()
        {
            Console.WriteLine("");
            Console.WriteLine("The application will use the Table structure (Number of Columns ");
            Console.WriteLine("and type) to Specify what columns to extract from the Excel Document");
            Console.WriteLine("The Names of the Columns will not need to match those in the Excel Document");
            Console.WriteLine("");
            Console.WriteLine("Displaying Help Information");
            Console.WriteLine("");
            Console.WriteLine("The following Commands are available for Command-Line Interface");
            Console.WriteLine("");
            String TabSpace = "\t\t";
            Console.WriteLine("/?" + TabSpace + TabSpace + "Displays the help information");
            Console.WriteLine(TabSpace + TabSpace + "related to the File");
            Console.WriteLine("/Help" + TabSpace + TabSpace + "Displays the help information");
            Console.WriteLine(TabSpace + TabSpace + "related to the File");
            Console.WriteLine("");
            Console.WriteLine("Required Parameters");
            Console.WriteLine("/SVRName:<Server Name>" + TabSpace + "Required Parameter: The Server Name");
            Console.WriteLine(TabSpace + TabSpace + "to which the the information will be written to");
            Console.WriteLine("/DBName:<Database Name>" + TabSpace + "Required Parameter: The Database Name");
            Console.WriteLine(TabSpace + TabSpace + "to which the the information will be written to");
            Console.WriteLine("/TBLName:<Table Name>" + TabSpace + "Required Parameter: The Table Name");
            Console.WriteLine(TabSpace + TabSpace + "to which the the information will be written to");
            Console.WriteLine("/FileName:<FileName>" + TabSpace + "Required Parameter: The Location");
            Console.WriteLine(TabSpace + TabSpace + "of the Excel Document to Import");
            Console.WriteLine("");
            Console.WriteLine("Optional Parameters");
            Console.WriteLine("/USRName:<User Name>" + TabSpace + "Optional Parameter: The SQL Username to connect");
            Console.WriteLine(TabSpace + TabSpace + "to the Database with (SQL User account only)");
            Console.WriteLine("/Password:<Password>" + TabSpace + "Required Parameter (if USRName is specified)");
            Console.WriteLine(TabSpace + TabSpace + "The Password for the SQL Username specified in");
            Console.WriteLine(TabSpace + TabSpace + "the USRName parameter");
            Console.WriteLine("/TrnctTBL:<T/F>" + TabSpace + "\tOptional Parameter - Delete the previous");
            Console.WriteLine(TabSpace + TabSpace + "information from the SQL Table. Default value is T");
            Console.WriteLine("/XHeader:<T/F>" + TabSpace + "\tOptional Parameter: True or False Value to");
            Console.WriteLine(TabSpace + TabSpace + "indicate if the Excel Document ");
            Console.WriteLine(TabSpace + TabSpace + "has the 1st Row as a Column Header");
            Console.WriteLine("/XStartRow:<RowValue>" + TabSpace + "\tOptional Parameter - Specify the 1st Row");
            Console.WriteLine(TabSpace + TabSpace + "in the Excel Document.");
            Console.WriteLine(TabSpace + TabSpace + "This will over-rule the XHeader parameter.");
            Console.WriteLine("/XEndRow:<RowValue>" + TabSpace + "\tOptional Parameter - Specify the last Row");
            Console.WriteLine(TabSpace + TabSpace + "in the Excel Document.");
            Console.WriteLine(TabSpace + TabSpace + "This will not over-rule the XHeader parameter.");
            Console.WriteLine("/ErrorOutput:<FileName>" + TabSpace + "\tOptional Parameter - Specify the location");
            Console.WriteLine(TabSpace + TabSpace + "of the Output text file that will contain any.");
            Console.WriteLine(TabSpace + TabSpace + "Errors and Messages that are generated.");
        }

        static bool RequirementsValid(CmdArguments Arguments)
        {
            // The && chain short-circuits. If a required parameter is missing, the credential and
            // row checks do not run, although row-number parse errors were already reported during
            // parsing.
            return RequiredParametersValid(Arguments) && ServerConnectionInfoValid(Arguments) && XStartEndRowValid(Arguments);
        }

        /// <summary>
        /// Checks all four required values without stopping at the first failure, so every missing
        /// one is reported in a single run. The file-existence test runs only when a file name was
        /// given.
        /// </summary>
        static bool RequiredParametersValid(CmdArguments Arguments)
        {
            bool ExcelParametersRegistered = true;
            if (string.IsNullOrEmpty(Arguments.SVRName))
            {
                WriteError(new ArgumentException("SVRName was not specified"));
                ExcelParametersRegistered = false;
            }
            if (string.IsNullOrEmpty(Arguments.DBName))
            {
                WriteError(new ArgumentException("DBName was not specified"));
                ExcelParametersRegistered = false;
            }
            if (string.IsNullOrEmpty(Arguments.TBLName))
            {
                WriteError(new ArgumentException("TBLName was not specified"));
                ExcelParametersRegistered = false;
            }
            if (string.IsNullOrEmpty(Arguments.FileName))
            {
                WriteError(new ArgumentException("FileName was not specified"));
                ExcelParametersRegistered = false;
            }
            else if (!File.Exists(Arguments.FileName))
            {
                WriteError(new ArgumentException("Excel File does not exist in the Location"));
                ExcelParametersRegistered = false;
            }
            return ExcelParametersRegistered;
        }

        static bool ServerConnectionInfoValid(CmdArguments Arguments)
        {
            bool ServerInfoValid = true;
            // The pair is compared only when both switches were given. A blank user name with a
            // non-empty password fails, and so does a non-blank user name with an empty password.
            // Nothing is written here; a false result is reported only by Main's general message.
            if (Arguments.USRName != null && Arguments.Password != null)
            {
                if (Arguments.USRName.Trim() == string.Empty && Arguments.Password != string.Empty)
                {
                    ServerInfoValid = false;
                }
                else if (Arguments.USRName.Trim() != string.Empty && Arguments.Password == string.Empty)
                {
                    ServerInfoValid = false;
                }
            }
            return ServerInfoValid;
        }

        /// <summary>
        /// Returns false at once when a row number failed to parse, since the error was already
        /// reported then.
        /// </summary>
        static bool XStartEndRowValid(CmdArguments Arguments)
        {
            bool StartRowBelowEndRow = true;
            if (!Arguments.X_RowsValid)
            {
                return false;
            }
            // If either limit is still the -1 default, the other is not compared or range-checked.
            if (Arguments.X_EndRow == -1 || Arguments.X_StartRow == -1)
            {
                return true;
            }
            // Both checks run, so start 5 with end 3 reports one error, and start -4 with end 10
            // reports the less-than-zero error. Start 0 with end 10 passes both.
            if (Arguments.X_StartRow > Arguments.X_EndRow)
            {
                WriteError(new ArithmeticException("XStartRow cannot be greater than XEndRow"));
                StartRowBelowEndRow = false;
            }
            if (Arguments.X_StartRow < 0)
            {
                WriteError(new ArithmeticException("XStartRow cannot be less than Zero"));
                StartRowBelowEndRow = false;
            }
            return StartRowBelowEndRow;
        }
    }
}
