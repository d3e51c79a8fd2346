/*
 * Holds one of four gap-fill types (none, zero, userValue or copy) with the value and dates the
 * type needs. Equality and hashing look only at the fields the chosen type uses. Save writes one
 * self-closing element line with five quoted attributes in a fixed order, and Load reads that line
 * back by position.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary
{
	public class GapFillMethod
	{
		public GapFillMethod.eType m_eType = GapFillMethod.eType.none;
		public DateTime m_FillFromDate = DateRange.GetMinDateTime();
		public DateTime m_ToDate = DateRange.GetMinDateTime();
		public DateTime m_CopiedFromDate = DateRange.GetMinDateTime();
		public double m_Value = 0.0;
		
		private static ArrayList M_Instances;

		public static GapFillMethod FromStream(StreamReader streamReader)
		{
			GapFillMethod instance = new GapFillMethod();
			instance.Load(streamReader);
			return instance;
		}

		/// <summary>
		/// The list is built once and the same list is returned on every call: one instance per
		/// type in enum order, with userValue at 0.0 and copy with every date at the minimum.
		/// Changes to the list or its items are seen by every caller.
		/// </summary>
		public static ArrayList GetInstances()
		{
			if (M_Instances == null)
			{
				M_Instances = new ArrayList();
				M_Instances.Add(new GapFillMethod());
				GapFillMethod dgfm = new GapFillMethod();
				dgfm.m_eType = GapFillMethod.eType.zero;
				M_Instances.Add(dgfm);
				M_Instances.Add(new GapFillMethod(0.0));
				M_Instances.Add(new GapFillMethod(DateRange.GetMinDateTime(), DateRange.GetMinDateTime(), DateRange.GetMinDateTime()));
			}
			return M_Instances;
		}

		public override string ToString()
		{
			return GetType().ToString() + "{" + m_eType.ToString() + "}";
		}

		/// <summary>
		/// DateTimes rebuilt from Ticks get Kind Unspecified, but == compares ticks only, so the
		/// clone equals the original.
		/// </summary>
		public GapFillMethod Clone()
		{
			var gapfillMethod = new GapFillMethod();
			gapfillMethod.m_eType = m_eType;
			gapfillMethod.m_FillFromDate = new DateTime(m_FillFromDate.Ticks);
			gapfillMethod.m_ToDate = new DateTime(m_ToDate.Ticks);
			gapfillMethod.m_CopiedFromDate = new DateTime(m_CopiedFromDate.Ticks);
			gapfillMethod.m_Value = m_Value;
			return gapfillMethod;
		}

		public string TypeString
		{
			get
			{
				string tString = "";
				switch (m_eType)
				{
					case GapFillMethod.eType.none:
						tString = Language.srNone;
						break;
					case GapFillMethod.eType.zero:
						tString = Language.srZero;
						break;
					case GapFillMethod.eType.userValue:
						tString = Language.srUser;
						break;
					case GapFillMethod.eType.copy:
						tString = Language.srCopy;
						break;
				}
				return tString;
			}
		}

		public GapFillMethod.eType GetEType()
		{
			return m_eType;
		}

		/// <summary>
		/// Consistent with ==: equal non-copy instances share a type, and equal copies share all
		/// three dates, so their products match.
		/// </summary>
		public override int GetHashCode()
		{
			if (m_eType != GapFillMethod.eType.copy)
				return (int)m_eType; // only a copy is compared by its dates
			return this.m_FillFromDate.GetHashCode() * this.m_ToDate.GetHashCode() * this.m_CopiedFromDate.GetHashCode();
		}

		public static bool operator !=(GapFillMethod x, GapFillMethod y)
		{
			return !(x == y);
		}

		/// <summary>
		/// When NullEquality clears ok, its result is returned without reading fields. Otherwise
		/// the types must match; none and zero need nothing more, userValue compares m_Value and
		/// copy compares all three dates. For example, two zero instances with m_Value 1 and 2 are
		/// equal.
		/// </summary>
		public static bool operator ==(GapFillMethod x, GapFillMethod y)
		{
			bool ok = true;
			bool nullResult = DateRange.NullEquality(x, y, ref ok);
			if (ok)
			{
				nullResult = x.m_eType == y.m_eType
					&& ((x.m_eType == GapFillMethod.eType.zero || x.m_eType == GapFillMethod.eType.none)
						|| (x.m_eType == GapFillMethod.eType.userValue && x.m_Value == y.m_Value)
						|| (x.m_eType == GapFillMethod.eType.copy && x.m_FillFromDate == y.m_FillFromDate
							&& x.m_ToDate == y.m_ToDate && x.m_CopiedFromDate == y.m_CopiedFromDate));
			}
			return nullResult;
		}

		public bool IsEqualTo(GapFillMethod gapfillMethod)
		{
			return this == gapfillMethod;
		}

		/// <summary>
		/// Numbers and dates use the invariant culture so Load parses them identically on any
		/// machine.
		/// </summary>
		public void Save(StreamWriter streamWriter)
		{
			streamWriter.Write("<GapFillMethod ");
			streamWriter.Write("Type=" + DerivedSiteSkeleton.AddQuotes(m_eType.ToString()) + " ");
			streamWriter.Write("Value=" + DerivedSiteSkeleton.AddQuotes(m_Value.ToString(CultureInfo.InvariantCulture)) + " ");
			streamWriter.Write("FillFromDate=" + DerivedSiteSkeleton.AddQuotes(m_FillFromDate.ToString(CultureInfo.InvariantCulture)) + " ");
			streamWriter.Write("ToDate=" + DerivedSiteSkeleton.AddQuotes(m_ToDate.ToString(CultureInfo.InvariantCulture)) + " ");
			streamWriter.Write("CopiedFromDate=" + DerivedSiteSkeleton.AddQuotes(m_CopiedFromDate.ToString(CultureInfo.InvariantCulture)) + " ");
			streamWriter.Write("/>");
			DerivedSiteSkeleton.AddNewLine(streamWriter);
		}
		
		/// <summary>
		/// Splits the line on '='. Piece 0 is the element and first attribute name, and each later
		/// piece holds one quoted value then the next name; for example, Type="copy" Value=… gives
		/// "copy" Value at index 1. The order must match Save, and a line with fewer than six
		/// pieces throws IndexOutOfRangeException.
		/// </summary>
		public void Load(StreamReader streamReader)
		{
			int index = 0; // 0;
			string strLine = streamReader.ReadLine();
			if (strLine == null) return; // the file ends before it: the defaults stay
			string[] splits = strLine.Trim().Split(new char[] { '=' });
			++index; // 1;
			m_eType = (GapFillMethod.eType)Enum.Parse(typeof(GapFillMethod.eType), DataBase.GetQuotedValue(splits[index]));
			++index; // 2;
			m_Value = double.Parse(DataBase.GetQuotedValue(splits[index]), CultureInfo.InvariantCulture);
			++index; // 3;
			m_FillFromDate = DateTime.Parse(DataBase.GetQuotedValue(splits[index]), CultureInfo.InvariantCulture);
			++index; // 4;
			m_ToDate = DateTime.Parse(DataBase.GetQuotedValue(splits[index]), CultureInfo.InvariantCulture);
			++index; // 5;
			m_CopiedFromDate = DateTime.Parse(DataBase.GetQuotedValue(splits[index]), CultureInfo.InvariantCulture);
		}

		public override bool Equals(object obj)
		{
			return this == obj as GapFillMethod;
		}

		public enum eType
		{
			none,
			zero,
			userValue,
			copy
		};

		public GapFillMethod()
		{
		}

		public GapFillMethod(DateTime fillFromDate, DateTime toDate, DateTime copiedFromDate)
		{
			this.m_eType = GapFillMethod.eType.copy;
			this.m_FillFromDate = fillFromDate;
			this.m_ToDate = toDate;
			this.m_CopiedFromDate = copiedFromDate;
		}

		public GapFillMethod(double value)
		{
			this.m_eType = GapFillMethod.eType.userValue;
			this.m_Value = value;
		}
	}
}
