using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ExcelToDatabase.Tests
{
	/// <summary>
	/// Runs the program as its users do. The imports go to the SQL Server stand-in started by
	/// stubs/standins.sh, whose SQLite files are read back here.
	/// </summary>
	public class ProgramTests
	{
		internal static readonly string Book = Path.Combine(AppContext.BaseDirectory, "data", "people.xls");

		static (string Out, string Err) Run(params string[] Args)
		{
			ProcessStartInfo Start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ExcelToDatabase.dll"));
			Args.ToList().ForEach(Start.ArgumentList.Add);
			using Process Program = Process.Start(Start);
			var Err = Program.StandardError.ReadToEndAsync();
			string Out = Program.StandardOutput.ReadToEnd();
			Program.WaitForExit();
			return (Out, Err.Result);
		}

		static string[] Import(string Database, string Table, params string[] Options)
		{
			return new[] { "/SVRName:localhost", "/DBName:" + Database, "/TBLName:" + Table, "/FileName:" + Book }.Concat(Options).ToArray();
		}

		internal static string Data
		{
			get { return Environment.GetEnvironmentVariable("EXCELTODB_DATA") ?? throw new InvalidOperationException("start the stand-ins first: . stubs/standins.sh DATA_FOLDER"); }
		}

		/// <summary>
		/// Runs SQL on the stand-in's database file, a new one when Fresh; returns the rows as a|b|c.
		/// </summary>
		internal static List<string> Sql(string Database, string Statements, bool Fresh = false)
		{
			string File = Path.Combine(Data, Database + ".db");
			if (Fresh)
				System.IO.File.Delete(File);
			using SqliteConnection Connection = new SqliteConnection("Data Source=" + File + ";Pooling=False");
			Connection.Open();
			using SqliteDataReader Reader = new SqliteCommand(Statements, Connection).ExecuteReader();
			List<string> Rows = new List<string>();
			while (Reader.Read())
				Rows.Add(string.Join("|", Enumerable.Range(0, Reader.FieldCount).Select(Reader.GetValue)));
			return Rows;
		}

		[Theory]
		[InlineData("/?")]
		[InlineData("/Help")]
		public void HelpIsPrintedAndNothingImported(string Help)
		{
			var (Out, Err) = Run(new[] { Help }.Concat(Import("Sales", "People")).ToArray());
			Assert.Contains("Displaying Help Information", Out);
			Assert.DoesNotContain("Retrieving Table Information", Out);
			Assert.Empty(Err);
		}

		[Fact]
		public void EachMissingRequirementIsReported()
		{
			var (Out, Err) = Run();
			foreach (string Name in new[] { "SVRName", "DBName", "TBLName", "FileName" })
				Assert.Contains(Name + " was not specified", Err);
			Assert.EndsWith("Not all requirements were fulfilled, Exiting Import." + Environment.NewLine, Out);
		}

		[Theory]
		[InlineData("/FileName:missing.xls", "Excel File does not exist in the Location")]
		[InlineData("/XStartRow:5 /XEndRow:2", "XStartRow cannot be greater than XEndRow")]
		[InlineData("/XStartRow:abc", "XStartRow is not a valid int32")]
		[InlineData("/DBName: /FileName:dbnames.xls", "DBName was not specified")]
		public void BadArgumentsAreReported(string Options, string Error)
		{
			var (Out, Err) = Run(Import("Sales", "People", Options.Split(' ')));
			Assert.Contains(Error, Err);
			Assert.Contains("Not all requirements were fulfilled, Exiting Import.", Out);
		}

		[Fact]
		public void WholeSheetIsImportedTrusted()
		{
			Sql("Trusted", "create table People (Name nvarchar(50), Age int, Born datetime); insert into People values ('Old', 1, null)", true);
			var (Out, Err) = Run(Import("Trusted", "People"));
			Assert.Contains("Using: \"Trusted Connection\"", Out);
			Assert.Contains("Successfully Processed [4] Rows", Out);
			Assert.Empty(Err);
			Assert.Equal(new[] { "Ann|30|1990-05-17 00:00:00", "Bob|41|1983-01-02 00:00:00", "Cy||", "Dee|25|2001-12-31 00:00:00" },
				Sql("Trusted", "select * from People"));
		}

		[Theory]
		[InlineData("/TrnctTBL:F", "Old,Ann,Bob,Cy,Dee")]
		[InlineData("/XStartRow:3 /XEndRow:4", "Bob,Cy")]
		[InlineData("/XHeader:F", "Name,Ann,Bob,Cy,Dee")]
		public void OptionsChooseTheRows(string Options, string Names)
		{
			string Database = Regex.Replace(Options, @"\W", "");
			Sql(Database, "create table Names (Name nvarchar(50)); insert into Names values ('Old')", true);
			Run(Import(Database, "Names", Options.Split(' ')));
			Assert.Equal(Names.Split(','), Sql(Database, "select Name from Names"));
		}

		[Theory]
		[InlineData("Unreadable", "create table People (Name nvarchar(50))", "ExcelToDB.dll")]
		[InlineData("CopyRefused", "create table People (Name nvarchar(50), Age int not null default 0)", "data/people.xls")]
		[InlineData("DeleteRefused", "create table People (Name nvarchar(50)); create trigger Keep before delete on People begin select raise(abort, 'no delete'); end", "data/people.xls")]
		public void FailedImportKeepsThePreviousRows(string Database, string Create, string File)
		{
			Sql(Database, Create + "; insert into People (Name) values ('Old')", true);
			Run(Import(Database, "People", "/FileName:" + Path.Combine(AppContext.BaseDirectory, File)));
			Assert.Equal(new[] { "Old" }, Sql(Database, "select Name from People"));
		}

		[Fact]
		public void UserNameLogsInWithSqlLogin()
		{
			Sql("Login", "create table [Sales Data] (Name nvarchar(50), Age bigint)", true);
			var (Out, Err) = Run(Import("Login", "Sales Data", "/USRName:sa", "/Password:secret"));
			Assert.Contains("Using: \"SQL Login\"", Out);
			Assert.Contains("Successfully Processed [4] Rows", Out);
			Assert.Equal("Ann|30", Sql("Login", "select * from [Sales Data]").First());
		}

		[Fact]
		public void MissingTableIsReportedAndNothingDeleted()
		{
			Sql("Missing", "create table People (Name nvarchar(50))", true);
			var (Out, Err) = Run(Import("Missing", "Nobody"));
			Assert.Contains("Invalid object name", Err);
			Assert.Contains("No Table information was retrieved", Out);
			Assert.DoesNotContain("Deleting", Out);
		}

		[Fact]
		public void ErrorOutputLogsEveryRunLineByLine()
		{
			Sql("Log", "create table People (Name nvarchar(50))", true);
			string Log = Path.Combine(Data, "log.txt");
			File.Delete(Log);
			Run(Import("Log", "Nobody", "/ErrorOutput:" + Log));
			Run(Import("Log", "Nobody", "/ErrorOutput:" + Log));
			string[] Lines = File.ReadAllLines(Log);
			Assert.Equal(2, Lines.Count(Line => Line == "Retrieving Table Information from Table \"Nobody\""));
			Assert.Equal(2, Lines.Count(Line => Line == "No Table information was retrieved"));
			Assert.Equal(2, Lines.Count(Line => Line.StartsWith("Invalid object name")));
		}
	}
}
