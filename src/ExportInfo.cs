/*
 * Plain data holder for one export run: success count, timing, database, current object, a
 * stand-by window defaulting to the widest DateTime range, and a UTC flag.
 */
using System;
using System.Drawing.Design;
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary
{
	public class ExportInfo {
		public int SuccessfulExportCount;
		public DateTime StartTime;
		public DateTime FinishTime;
		public DataBase Database;
		public PWObject currentPWObject;
		public DateTime StandByStart = DateTime.MinValue;
		public DateTime StandByEnd = DateTime.MaxValue;
		public bool UTC;
	}
}
