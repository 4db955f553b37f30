/*
 * Copies the rows of one worksheet in an Excel workbook into a SQL Server table. ExcelDB first
 * runs a "select top 1" against the target table to get an empty DataTable with the right columns.
 * It then fills that table from the worksheet cells by column position. Finally it bulk-copies the
 * rows inside a transaction, which may first delete the table's existing rows. SvrDbInfo names the
 * server, database and table, and ConnectionString turns those names into a connection string.
 * Failures these methods catch are reported through MessageEvnt and ExceptionEvnt rather than
 * rethrown, so handlers must be attached before ReadExcelIntoDatabase is called in order to see
 * them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using ExcelLibrary.SpreadSheet;

namespace ExcelToDB
{
	#region Helper Classes
	/// <summary>
	/// Carries the server, database and table names; ConnectionString.ToString reads the first two,
	/// and ExcelDB quotes the third into its SQL text.
	/// </summary>
	public class SvrDbInfo
	{
		private string _SvrName = string.Empty;
		private string _DbName = string.Empty;
		private string _TblName = string.Empty;

		public string SVRName
		{
			get { return _SvrName; }
			set { _SvrName = value;	}
		}

		public string DBName
		{
			get	{ return _DbName; }
			set	{ _DbName = value; }
		}

		public string TBLName
		{
			get	{ return _TblName; }
			set	{ _TblName = value; }
		}

		public SvrDbInfo(string SVRName, string DBName, string TBLName)
		{
			this.SVRName = SVRName;
			this.DBName = DBName;
			this.TBLName = TBLName;
		}
	}
	#region Exception and Information
	public class ExcError_EventArgs: EventArgs
	{
		public Exception Error
		{
			get { return _Error; }
		}

		private Exception _Error = null;

		public ExcError_EventArgs(Exception Error)
		{
			_Error = Error;
		}

		public override string ToString()
		{
			return Error.Message;
		}
	}

	public class ExcInfo_EventArgs: EventArgs
	{
		public string Message
		{
			get { return _Message; }
		}
		private string _Message = String.Empty;

		public ExcInfo_EventArgs(string Message)
		{
			_Message = Message;
		}

		public override string ToString()
		{
			return Message;
		}
	}
	#endregion

	public class ConnectionString
	{
		#region Constructors
		/// <summary>
		/// Passes the default timeout of 30 and empty credentials, so IsTrusted stays true and
		/// integrated security is used.
		/// </summary>
		public ConnectionString(SvrDbInfo D_Info): this(D_Info, 30, String.Empty, String.Empty)
		{}

		public ConnectionString(SvrDbInfo D_Info, Int32 Timeout): this(D_Info, Timeout, String.Empty, String.Empty)
		{}
		#endregion

		private SvrDbInfo _D_Info = null;
		private String _UserName = String.Empty;
		private String _Password = String.Empty;
		private Int32 _Timeout = 30;
		/// <summary>
		/// Starts true; setting either UserName or Password turns it false, even to an empty
		/// string, and nothing turns it back.
		/// </summary>
		private bool IsTrusted = true;

		/// <summary>
		/// A user name given here switches to SQL login through the properties; an empty one, as
		/// the shorter constructors pass, keeps integrated security.
		/// </summary>
		public ConnectionString(SvrDbInfo D_Info, int Timeout, string Username, string Password)
		{
			_D_Info = D_Info;
			_Timeout = Timeout;
			if (!String.IsNullOrEmpty(Username))
			{
				UserName = Username;
				this.Password = Password;
			}
		}

		public override string ToString()
		{
			// With trusted login, server S, database D and timeout 30, the result is "Data
			// Source=S; Initial Catalog=D; Integrated Security=SSPI; Timeout=30;".
			System.Text.StringBuilder SB = new System.Text.StringBuilder("Data Source=");
			SB.Append(D_Info.SVRName);
			SB.Append(";");
			SB.Append(" ");
			SB.Append("Initial Catalog=");
			SB.Append(D_Info.DBName);
			SB.Append(";");
			SB.Append(" ");
			if (IsTrusted)
			{
				SB.Append("Integrated Security=SSPI;");
				SB.Append(" ");
			}
			else
			{
				SB.Append("User Id=");
				SB.Append(UserName);
				SB.Append(";");
				SB.Append(" ");

				SB.Append("Password=");
				SB.Append(Password);
				SB.Append(";");
				SB.Append(" ");
			}
			// The same Timeout value is also used by ExcelDB as the command timeout for the
			// structure query and the delete.
			SB.Append("Timeout=");
			SB.Append(Timeout);
			SB.Append(";");

			return SB.ToString();
		}

		public SvrDbInfo D_Info
		{
			get
			{
				return _D_Info;
			}
			set
			{
				_D_Info = value;
			}
		}

		public String UserName
		{
			get	{ return _UserName; }
			set	
			{ 
				IsTrusted = false;
				_UserName = value; 
			}
		}

		public String Password
		{
			get	{ return _Password; }
			set	
			{ 
				IsTrusted = false;
				_Password = value; 
			}
		}

		public Int32 Timeout
		{
			get	{ return _Timeout; }
			set	{ _Timeout = value; }
		}

		public bool TrustedConnection
		{
			get { return IsTrusted; }
		}
	}
	#endregion

	/// <summary>
	/// Holds the file, target connection and row range, and drives the read-then-import sequence;
	/// each public call opens and closes its own connections.
	/// </summary>
	public class ExcelDB
	{
		#region Event and Public Properties
		public delegate void ExceptionDelegate(ExcError_EventArgs args);
		public delegate void MessageDelegate(ExcInfo_EventArgs args);
		public event MessageDelegate MessageEvnt;
		public event ExceptionDelegate ExceptionEvnt;

		/// <summary>
		/// True means row 0 of the sheet is a header and reading starts at row 1, unless X_StartRow
		/// is set.
		/// </summary>
		private bool _X_Header = true;
		/// <summary>
		/// -1 means not given: X_Header then decides whether the first row is skipped.
		/// </summary>
		private int _X_StartRow = -1;
		/// <summary>
		/// One-based last row to read; -1 means the sheet's last used row.
		/// </summary>
		private int _X_EndRow = -1;

		public bool X_Header
		{
			get	{ return _X_Header; }
			set { _X_Header = value; }
		}

		public int X_StartRow
		{
			get { return _X_StartRow; }
			set { _X_StartRow = value; }
		}

		public int X_EndRow
		{
			get { return _X_EndRow; }
			set { _X_EndRow = value; }
		}

		private string sFilePath;
		private ConnectionString InternalConnString = null;
		public string FileName
		{
			get	{ return sFilePath; }
			set	{ sFilePath = value; }
		}

		private bool TruncateTBL;
		public bool TrnctTBL
		{
			get { return TruncateTBL; }
			set { TruncateTBL = value; }
		}
		#endregion
		#region Constructors
		public ExcelDB(string FileName, ConnectionString ConnInfo): this(FileName, ConnInfo, true)
		{
		
		}

		public ExcelDB(string FileName, ConnectionString ConnInfo, bool TrunctTBL): this(FileName, ConnInfo, TrunctTBL, true)
		{
		}
		
		public ExcelDB(string FileName, ConnectionString ConnInfo, bool TrunctTBL, bool XHeader): this(FileName, ConnInfo, TrunctTBL, XHeader, -1)
		{
		}

		/// <summary>
		/// Leaves X_StartRow at -1, so X_Header alone decides whether the first row is skipped.
		/// </summary>
		public ExcelDB(string FileName, ConnectionString ConnInfo, bool TrunctTBL, bool XHeader, int X_EndRow)
		{
			this.InternalConnString = ConnInfo;
			this.FileName = FileName;
			this.TrnctTBL = TrunctTBL;
			this.X_Header = XHeader;
			this.X_EndRow = X_EndRow;
		}

		/// <summary>
		/// Both start-row overloads resolve to the bool, int, int constructor below, with
		/// truncation turned on.
		/// </summary>
		public ExcelDB(string FileName, ConnectionString ConnInfo, int X_StartRow): this(FileName, ConnInfo, true, X_StartRow, -1)
		{
		}

		public ExcelDB(string FileName, ConnectionString ConnInfo, int X_StartRow, int X_EndRow): this(FileName, ConnInfo, true, X_StartRow, X_EndRow)
		{
		}

		/// <summary>
		/// X_Header is forced false, so if -1 is passed as X_StartRow, reading begins at the
		/// sheet's first row.
		/// </summary>
		public ExcelDB(string FileName, ConnectionString ConnInfo, bool TrunctTBL, int X_StartRow, int X_EndRow)
		{
			this.InternalConnString = ConnInfo;
			this.FileName = FileName;
			this.TrnctTBL = TrunctTBL;
			this.X_Header = false;
			this.X_StartRow = X_StartRow;
			this.X_EndRow = X_EndRow;
		}
		#endregion

		#region Internal Methods
		void WriteMessage(string Message)
		{
			onMessage(new ExcInfo_EventArgs(Message));
		}

		void WriteError(Exception Error)
		{
			onError(new ExcError_EventArgs(Error));
		}

		/// <summary>
		/// Handlers run synchronously on the calling thread; with none attached, the message is
		/// dropped.
		/// </summary>
		internal virtual void onMessage(ExcInfo_EventArgs args)
		{
			if (MessageEvnt != null)
				MessageEvnt(args);
		}

		internal virtual void onError(ExcError_EventArgs args)
		{
			if (ExceptionEvnt != null)
				ExceptionEvnt(args);
		}
		#endregion

		#region Table Structure Methods
		/// <summary>
		/// Returns the target table's columns, plus at most one sample row, or null when the query
		/// failed and the error was reported; column order here decides which worksheet column
		/// feeds which field.
		/// </summary>
		DataTable SQL_Get_TableStructure(ConnectionString ConnInfo)
		{
			SqlConnection SQLConn = new SqlConnection(ConnInfo.ToString());
			SqlDataAdapter SQLDataAdapt = new SqlDataAdapter("", SQLConn);
			SQLDataAdapt.SelectCommand.CommandText = "Select top 1 * from " + this.GetSQLTableName(ConnInfo.D_Info.TBLName);
			SQLDataAdapt.SelectCommand.CommandTimeout = ConnInfo.Timeout;
			System.Data.DataSet DS = new System.Data.DataSet();
			try
			{
				WriteMessage("Retrieving Table Information from Table \"" + ConnInfo.D_Info.TBLName + "\"");
				WriteMessage("Connecting to Server: \"" + ConnInfo.D_Info.SVRName + "\"");
				WriteMessage("Logging into Database: \"" + ConnInfo.D_Info.DBName + "\"");
				WriteMessage("Using: \"" + (ConnInfo.TrustedConnection?"Trusted Connection": "SQL Login") + "\"");
				// For a trusted connection the reported user is the current Windows account, not a
				// configured one.
				WriteMessage("User: " + (ConnInfo.TrustedConnection?System.Environment.UserDomainName + @"\" + System.Environment.UserName: ConnInfo.UserName));

				SQLConn.Open();
				SQLDataAdapt.Fill(DS);
			}
			catch(Exception Err)
			{
				WriteError(Err);
			}
			finally
			{
				if (SQLConn != null)
					SQLConn.Close();
			}
			// When Open or Fill threw, the DataSet has no tables, so the caller gets null.
			if (DS.Tables.Count > 0)
			{
				WriteMessage("Successfully retrieved table information");
				return DS.Tables[0];
			}
			else
			{
				WriteMessage("No Table information was retrieved");
				return null;
			}
		}
		
		/// <summary>
		/// A name that contains "[" and already parses as dot-separated bracketed or plain parts is
		/// kept as given; otherwise each dot-separated part is wrapped in brackets, with "]"
		/// doubled. For example, "dbo.My Table" becomes "[dbo].[My Table]" and "a]b" becomes
		/// "[a]]b]".
		/// </summary>
		string GetSQLTableName(string TableName)
		{
			if (TableName.Contains("[") && Regex.IsMatch(TableName, @"^(?:\[(?:[^\]]|\]\])*\]|[\w@#$]+)(?:\.(?:\[(?:[^\]]|\]\])*\]|[\w@#$]+))*$"))
				return TableName;

			string Output = string.Empty;
			string[] Parts = TableName.Split('.');

			for (int i = 0; i < Parts.Length; i++)
			{
				Output += "[" + Parts[i].Replace("]", "]]") + "]";
				if (i != Parts.Length -1)
					Output += ".";
			}

			return Output;
		}

		/// <summary>
		/// The delete runs on the caller's open connection, inside its transaction. False means it
		/// failed and was reported.
		/// </summary>
		bool DeletePreviousInfo(ConnectionString ConnString, SqlTransaction Transaction)
		{
			// Uses the transaction's own connection, which the caller must already have opened.
			SqlConnection CONN = Transaction.Connection;
			SqlCommand CMD = new SqlCommand("Delete From " + this.GetSQLTableName(ConnString.D_Info.TBLName), CONN, Transaction);
			CMD.CommandTimeout = ConnString.Timeout;
			try
			{
				WriteMessage("Deleting Previous Information From Table \"" + ConnString.D_Info.TBLName + "\"");
				CMD.ExecuteNonQuery();
			}
			catch(Exception Err)
			{
				WriteMessage("Error deleting Previous Information From Table \"" + ConnString.D_Info.TBLName + "\"");
				WriteError(Err);
				return false;
			}
			return true;
		}
		#endregion
		
		#region Excel Conversion Drivers
		public DataTable TableFromExcelWorksheet(ExcelToDB.ConnectionString ConnInfo)
		{
			return TableFromExcelWorksheet(SQL_Get_TableStructure(ConnInfo));
		}

		public DataTable TableFromExcelWorksheet(ExcelToDB.ConnectionString ConnInfo, int SheetNumIndex)
		{
			return TableFromExcelWorksheet(SQL_Get_TableStructure(ConnInfo), SheetNumIndex);
		}

		public DataTable TableFromExcelWorksheet(DataTable tblStructure)
		{
			return TableFromExcelWorksheet(tblStructure, 0);
		}

		/// <summary>
		/// Worksheet column j fills table column j; extra sheet columns are ignored. Rows are
		/// zero-based internally: with X_StartRow 3 and X_EndRow 10, i runs from 2 to 9, which
		/// reads eight rows, one-based rows 3 to 10.
		/// </summary>
		public DataTable TableFromExcelWorksheet(DataTable tblStructure, int SheetNumIndex)
		{
			Workbook wb;
			string WorkSheetName = string.Empty;
			Worksheet ws;
			if (tblStructure == null)
				return null;
			// Removes the sample row left by the "top 1" query so that only worksheet rows are
			// imported.
			tblStructure.Rows.Clear();
			tblStructure.AcceptChanges();
			try
			{			
				wb = Workbook.Open(FileName);
				// The index checks run after the workbook has been opened, so an unreadable file
				// is reported before a bad index is.
				if (SheetNumIndex < 0)
				{
					throw new IndexOutOfRangeException("SheetNumIndex must be Zero [0] or greater");
				}
				if (wb.Worksheets.Count - 1 < SheetNumIndex)
				{
					throw new IndexOutOfRangeException("SheetNumIndex is greater than total Worksheets");
				}

				try
				{
					ws = null;
					ws = wb.Worksheets[SheetNumIndex];
					DataRow RW;
					WorkSheetName = ws.Name;
					int LastRow = ws.Cells.LastRowIndex;
					int StartRow = 1;
					if (!X_Header) StartRow = 0;
					if (X_EndRow != -1) LastRow = X_EndRow - 1;
					// A start row given overrides the X_Header choice.
					if (X_StartRow != -1) StartRow = X_StartRow - 1;
					for (int i=StartRow; i<LastRow+1; i++)
					{
						RW = tblStructure.NewRow();
						for (int j=0; j<tblStructure.Columns.Count; j++)
						{
							// Empty cells become DBNull; DateTime columns take DateTimeValue
							// instead of the raw cell value.
							if (ws.Cells[i, j].Value == null) 
								RW[j] = System.DBNull.Value;
							else
							{
								if (tblStructure.Columns[j].DataType == typeof(System.DateTime))
								{
									RW[j] = ws.Cells[i, j].DateTimeValue;
								}
								else
									RW[j] = ws.Cells[i, j].Value;
							}
						}
						// If a cell value cannot be stored in its column's type, the assignment
						// above throws, and the whole sheet then yields null.
						tblStructure.Rows.Add(RW);
					}
					ws = null;
					wb = null;
				}
				catch(Exception Err)
				{
					WriteMessage("Error Processing Worksheet \"" + WorkSheetName + "\"");
					WriteError(Err);
					return null;
				}	
			}
			catch(Exception Err)
			{
				WriteMessage("Error Processing Excel Document");
				WriteError(Err);
				return null;
			}
			// The same DataTable instance that was passed in is refilled and returned. A sheet that
			// could not be read in full gives null instead, so nothing is imported from it.
			return tblStructure;
		}

		/// <summary>
		/// Sheet i is read into table i. Sheets that fail are skipped, so table positions in the
		/// result can shift. Copies are added because each structure table already belongs to
		/// dsStructures, and a DataTable can belong to only one DataSet.
		/// </summary>
		public System.Data.DataSet TablesFromExcelWorksheets(DataSet dsStructures)
		{
			DataSet DS = new DataSet();
			for (int i=0; i<dsStructures.Tables.Count; i++)
			{
				DataTable DT = TableFromExcelWorksheet(dsStructures.Tables[i], i);
				if (DT != null)
					DS.Tables.Add(DT.Copy());
			}
			return DS;
		}
		#endregion

		#region Public Interface
		/// <summary>
		/// This Method reads the .XLS file into the associated database
		/// </summary>
		public void ReadExcelIntoDatabase()
		{
			// Reported as an error event rather than thrown, in line with the other failures here.
			if (InternalConnString == null)
			{
				WriteError(new System.NullReferenceException("ConnectionString is null, where instance of the object was required"));
				return;
			}
			// Uses the first worksheet, index 0, and the structure of the table named in
			// InternalConnString.
			DataTable Data = TableFromExcelWorksheet(InternalConnString);
			// A null table means the structure lookup or the reading of the sheet failed.
			// Returning here happens before any delete runs.
			if (Data == null)
				return;
		
			// A second connection is opened here because the structure lookup closed its own
			// connection.
			SqlConnection CONN = new SqlConnection(InternalConnString.ToString());

			try
			{
				CONN.Open();
				// The delete and the bulk copy share one transaction, so the previous rows go only
				// when the new ones are in. A failed delete or copy leaves it uncommitted, and
				// closing the connection rolls it back.
				SqlTransaction TRAN = CONN.BeginTransaction();
				// A failed delete returns from inside the try, so finally still closes the
				// connection and the open transaction is discarded.
				if (TrnctTBL && !DeletePreviousInfo(InternalConnString, TRAN))
					return;
				WriteMessage("Processing Information from the Excel Document");
				//using sqlbulkcopy
				SqlBulkCopy SBC = new SqlBulkCopy(CONN, SqlBulkCopyOptions.Default, TRAN);
				SBC.DestinationTableName = this.GetSQLTableName(InternalConnString.D_Info.TBLName);
				SBC.WriteToServer(RowsFromCollection(Data.Rows));
				SBC.Close();
				TRAN.Commit();
				
				// The count is the number of rows read from the sheet, which is the number of rows
				// sent to WriteToServer.
				WriteMessage("Successfully Processed [" + Data.Rows.Count + "] Rows");
			}
			catch(Exception Err)
			{
				WriteError(Err);
			}
			finally
			{
				if (CONN != null)
					CONN.Close();
			}
		}
		#endregion
		/// <summary>
		/// Copies the rows into an array so that the DataRow[] overload of WriteToServer can be
		/// used.
		/// </summary>
		DataRow[] RowsFromCollection(DataRowCollection Collection)
		{
			DataRow[] Output = new DataRow[Collection.Count];
			for (int i=0; i< Collection.Count; i++)
				Output[i] = Collection[i];
			return Output;
		}
	}
}
