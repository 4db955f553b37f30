// Stand-in for the ExcelLibrary .xls reader (not served by any registry here): only the members
// that ExcelToDB calls. The reading of the file is handed to the ExcelDataReader package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExcelDataReader;

namespace ExcelLibrary.SpreadSheet
{
	public class Workbook
	{
		public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

		public static Workbook Open(string path)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Workbook Book = new Workbook();
			using (FileStream Stream = File.OpenRead(path))
			using (IExcelDataReader Reader = ExcelReaderFactory.CreateBinaryReader(Stream))
			{
				do
				{
					Worksheet Sheet = new Worksheet { Name = Reader.Name };
					while (Reader.Read())
					{
						object[] Row = new object[Reader.FieldCount];
						for (int i = 0; i < Row.Length; i++)
							Row[i] = Reader.GetValue(i);
						Sheet.Cells.Rows.Add(Row);
					}
					Book.Worksheets.Add(Sheet);
				} while (Reader.NextResult());
			}
			return Book;
		}
	}

	public class Worksheet
	{
		public string Name { get; set; }
		public CellCollection Cells { get; } = new CellCollection();
	}

	public class CellCollection
	{
		internal List<object[]> Rows = new List<object[]>();

		/// <summary>
		/// 0-based index of the last row that holds data, -1 for an empty sheet.
		/// </summary>
		public int LastRowIndex
		{
			get { return Rows.FindLastIndex(Row => Array.Exists(Row, Value => Value != null)); }
		}

		/// <summary>
		/// A cell outside the data is an empty cell.
		/// </summary>
		public Cell this[int row, int col]
		{
			get
			{
				object Value = row >= 0 && row < Rows.Count && col >= 0 && col < Rows[row].Length ? Rows[row][col] : null;
				return new Cell { Value = Value };
			}
		}
	}

	public class Cell
	{
		/// <summary>
		/// Null for an empty cell, else a double, string, bool or DateTime.
		/// </summary>
		public object Value { get; set; }

		public DateTime DateTimeValue
		{
			get { return Value is DateTime Date ? Date : DateTime.FromOADate(Convert.ToDouble(Value)); }
		}
	}
}
