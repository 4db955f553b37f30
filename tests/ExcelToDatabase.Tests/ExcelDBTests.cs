using System;
using System.Data;
using System.Linq;
using ExcelToDB;
using Xunit;

namespace ExcelToDatabase.Tests
{
	public class ExcelDBTests
	{
		static readonly string Book = ProgramTests.Book;
		static readonly ConnectionString Connection = new ConnectionString(new SvrDbInfo("localhost", "Shape", "People"));

		static DataTable People()
		{
			DataTable Table = new DataTable { Columns = { "Name" } };
			Table.Columns.Add("Age", typeof(int));
			Table.Columns.Add("Born", typeof(DateTime));
			return Table;
		}

		static string Names(ExcelDB Excel)
		{
			return string.Join(",", Excel.TableFromExcelWorksheet(new DataTable { Columns = { "Name" } }, 0).Rows.Cast<DataRow>().Select(Row => Row[0]));
		}

		[Fact]
		public void SheetFillsColumnsByPositionAfterTheHeader()
		{
			DataTable Table = new ExcelDB(Book, Connection).TableFromExcelWorksheet(People(), 0);
			Assert.Equal(4, Table.Rows.Count);
			Assert.Equal(new object[] { "Ann", 30, new DateTime(1990, 5, 17) }, Table.Rows[0].ItemArray);
			Assert.Equal(new DateTime(1983, 1, 2), Table.Rows[1]["Born"]);
			Assert.Equal(new object[] { "Cy", DBNull.Value, DBNull.Value }, Table.Rows[2].ItemArray);
		}

		[Fact]
		public void HeaderStartAndEndRowsChooseTheRows()
		{
			Assert.Equal("Name,Ann,Bob,Cy,Dee", Names(new ExcelDB(Book, Connection, true, false)));
			Assert.Equal("Ann,Bob", Names(new ExcelDB(Book, Connection, true, true, 3)));
			Assert.Equal("Bob,Cy", Names(new ExcelDB(Book, Connection, 3, 4)));
		}

		[Fact]
		public void SheetThatCannotBeReadIsReportedAndGivesNull()
		{
			ExcelDB Excel = new ExcelDB(Book, Connection, true, false);
			Exception Error = null;
			Excel.ExceptionEvnt += Args => Error = Args.Error;
			Assert.Null(Excel.TableFromExcelWorksheet(People(), 2));
			Assert.IsType<IndexOutOfRangeException>(Error);
			// Without a header row, the sheet's "Age" heading has to go into the int column.
			Assert.Null(Excel.TableFromExcelWorksheet(People(), 0));
		}

		[Fact]
		public void TableIIsFilledFromSheetI()
		{
			DataTable Cities = new DataTable { Columns = { "City" } };
			Cities.Columns.Add("Population", typeof(int));
			DataSet Tables = new DataSet { Tables = { People(), Cities } };
			DataSet Filled = new ExcelDB(Book, Connection).TablesFromExcelWorksheets(Tables);
			Assert.Equal("Ann", Filled.Tables[0].Rows[0][0]);
			Assert.Equal(new object[] { "Oslo", 709000 }, Filled.Tables[1].Rows[0].ItemArray);
		}

		[Fact]
		public void ConnectionIsTrustedOnlyWithoutUserName()
		{
			SvrDbInfo Info = new SvrDbInfo("localhost", "Sales", "People");
			Assert.Contains("Integrated Security=SSPI;", new ConnectionString(Info, 30).ToString());
			ConnectionString Login = new ConnectionString(Info, 30, "sa", "secret");
			Assert.False(Login.TrustedConnection);
			Assert.Equal("Data Source=localhost; Initial Catalog=Sales; User Id=sa; Password=secret; Timeout=30;", Login.ToString());
		}

		[Fact]
		public void TableShapeComesFromTheDatabase()
		{
			ProgramTests.Sql("Shape", "create table People (Name nvarchar(50), Age int, Born datetime)", true);
			DataTable Table = new ExcelDB(Book, Connection).TableFromExcelWorksheet(Connection, 0);
			Assert.Equal(new[] { typeof(string), typeof(int), typeof(DateTime) }, Table.Columns.Cast<DataColumn>().Select(Column => Column.DataType));
			Assert.Equal(4, Table.Rows.Count);
		}
	}
}
