/*
 * Helper types for reading and writing model data. Stereotype rows are fetched with a
 * parameterised SQL query and their packed definition text is parsed into a set of names. Integer
 * ids are kept in ordered, duplicate-free collections that convert to and from delimited strings.
 * Static state clears shared caches whenever the current type changes, and a replaceable list of
 * unique type names is held in the same way. A parameter model copies between a live parameter, a
 * query row and JSON, and a small writer sends UTF-16 text to a stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace ModelQueries
{
	internal class StereotypeInfo
	{
		/// <summary>
		/// The keys NM, TP, BE and DE are the column aliases chosen in the query in Find, so
		/// renaming one side means renaming the other.
		/// </summary>
		private StereotypeInfo(StringPairList values)
		{
			this.Name = values.GetText("NM", "");
			this.Kind = values.GetText("TP", "");
			this.BaseElement = values.GetText("BE", "");
			this.Definition = values.GetText("DE", "");
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			private set
			{
				this.name = value;
			}
		}

		public string Kind
		{
			get
			{
				return this.kind;
			}
			private set
			{
				this.kind = value;
			}
		}

		public string BaseElement
		{
			get
			{
				return this.baseElement;
			}
			private set
			{
				this.baseElement = value;
			}
		}

		public string Definition
		{
			get
			{
				return this.definition;
			}
			private set
			{
				this.definition = value;
			}
		}

		/// <summary>
		/// The t_xref row with the given name, type, behavior and client, or null when there is none.
		/// </summary>
		public static StereotypeInfo Find(string name, string type, string behavior, string client)
		{
			// The four arguments bind to @p0 to @p3 in order, and only the first matching row is
			// used, so any further matches are ignored.
			StringPairList row = new SqlQueryResult("SELECT Name AS NM, Type AS TP, Behavior AS BE, Description AS DE FROM t_xref WHERE Name = @p0 AND Type = @p1 AND Behavior = @p2 AND Client = @p3", name, type, behavior, client).GetFirstRow();
			return (row == null) ? null : new StereotypeInfo(row);
		}

		public DelimitedSet ParseStereotypes()
		{
			DelimitedSet stereotypes = new DelimitedSet("", ',');
			string by = "";
			// The definition is a ';'-separated list of key=value entries. For example,
			// "Name=A;FQName=P::A;@ENDSTEREO;" first holds "A", then "P::A", and on @ENDSTEREO
			// adds the switched form of "P::A".
			string[] entries = this.Definition.Split(new char[] { ';' });
			foreach (string entry in entries)
			{
				try
				{
					// An entry with no '=' yields itself as the key. A "Name" or "FQName" entry
					// lacking '=' throws on index 1, and the empty catch skips that entry.
					string key = entry.Split(new char[] { '=' })[0];
					if (key != null)
					{
						if (key == "Name")
						{
							// A Name is taken only while nothing is pending, so an earlier FQName
							// is never replaced by a later Name in the same block.
							if (!(by == ""))
							{
								continue;
							}
							by = entry.Split(new char[] { '=' })[1];
						}
						else if (key == "FQName")
						{
							by = entry.Split(new char[] { '=' })[1];
						}
						else if (key == "@ENDSTEREO")
						{
							// The pending name is cleared after each block so the next block
							// starts empty; text after the last @ENDSTEREO is dropped.
							stereotypes.AddItems(EaReader.SwitchSysmlVersion(by, true));
							by = "";
						}
					}
				}
				catch
				{
				}
			}
			return stereotypes;
		}

		private string name = "";

		private string kind = "";

		private string baseElement = "";

		private string definition = "";
	}

	internal class IdSet : IEnumerable<int>, IEnumerable
	{
		/// <summary>
		/// Blank parts and parts that are not integers are skipped, and repeats are dropped by Add.
		/// For example, "3;x;;3;5" gives the ids 3 and 5 in that order.
		/// </summary>
		public IdSet(string str = "", char c = ';')
		{
			this.separator = c;
			bool flag = str == "";
			if (!flag)
			{
				string[] parts = str.Split(new char[] { this.separator });
				foreach (string text in parts)
				{
					bool flag2 = text.Trim() == "";
					if (!flag2)
					{
						int num;
						bool flag3 = int.TryParse(text, out num);
						if (flag3)
						{
							this.Add(num);
						}
					}
				}
			}
		}

		/// <summary>
		/// Ids keep insertion order, and Contains scans the list, so each Add costs time linear in
		/// Count.
		/// </summary>
		public void Add(int i)
		{
			bool flag = this.Contains(i);
			if (!flag)
			{
				this.ids.Add(i);
			}
		}

		public void AddRange(IdSet other)
		{
			foreach (int id in other)
			{
				this.Add(id);
			}
		}

		public void Remove(int i)
		{
			bool flag = !this.Contains(i);
			if (!flag)
			{
				this.ids.Remove(i);
			}
		}

		public void Remove(IdSet other)
		{
			foreach (int id in other)
			{
				this.Remove(id);
			}
		}

		public bool Contains(int i)
		{
			return this.ids.Contains(i);
		}

		/// <summary>
		/// Zero ids are left out and each id is followed by the separator. The trailing separator
		/// is kept only for ';'. For example, ids 3, 0 and 5 print as "3;5;" with ';' and as "3,5"
		/// with ','.
		/// </summary>
		public override string ToString()
		{
			string text = "";
			foreach (int num in this.ids)
			{
				bool flag = num == 0;
				if (!flag)
				{
					text += string.Format("{0}{1}", num, this.separator);
				}
			}
			bool flag2 = this.separator != ';';
			if (flag2)
			{
				text = text.Trim(new char[] { this.separator });
			}
			return text;
		}

		public IEnumerator<int> GetEnumerator()
		{
			return this.ids.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public int Count
		{
			get
			{
				return this.ids.Count;
			}
		}

		/// <summary>
		/// The same character is used for parsing in the constructor and for printing in ToString.
		/// </summary>
		private readonly char separator;

		private readonly List<int> ids = new List<int>();
	}

	internal class Bounds
	{
		[JsonPropertyName("x")]
		public int X
		{
			get
			{
				return this.x;
			}
			set
			{
				this.x = value;
			}
		}

		[JsonPropertyName("y")]
		public int Y
		{
			get
			{
				return this.y;
			}
			set
			{
				this.y = value;
			}
		}

		[JsonPropertyName("width")]
		public int Width
		{
			get
			{
				return this.width;
			}
			set
			{
				this.width = value;
			}
		}

		[JsonPropertyName("height")]
		public int Height
		{
			get
			{
				return this.height;
			}
			set
			{
				this.height = value;
			}
		}

		private int x;

		private int y;

		private int width;

		private int height;
	}

	internal class IdValueMap : IEnumerable<int>, IEnumerable
	{
		private SortedDictionary<int, int> values = new SortedDictionary<int, int>();

		/// <summary>
		/// Probes upward from i to the first unused key. For example, with keys 4 and 5 taken,
		/// adding at 4 stores the value under 6.
		/// </summary>
		public void AddAtNextFreeKey(int i, int j)
		{
			while (this.values.ContainsKey(i))
			{
				i++;
			}
			this.values.Add(i, j);
		}

		/// <summary>
		/// Yields the stored values, not the keys, in ascending key order.
		/// </summary>
		public IEnumerator<int> GetEnumerator()
		{
			return this.values.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}

	internal static partial class TypeListState
	{
		/// <summary>
		/// Shared by every caller. An empty string means no type has been set yet.
		/// </summary>
		private static string currentType = "";

		public static void SetType(string name)
		{
			// Reset runs only when switching from one non-empty type to a different one. It does not
			// run on the first set or when the same name is set again.
			bool flag = TypeListState.currentType != "" && TypeListState.currentType != name;
			if (flag)
			{
				TypeListState.Reset();
				TypeListState.currentType = name;
			}
			else
			{
				TypeListState.currentType = name;
			}
		}

		/// <summary>
		/// Empties the caches that outlive a command, so the next reads see the model as it is now.
		/// </summary>
		public static void Reset()
		{
			// Both caches are cleared together so that names and package lookups stay consistent
			// with each other.
			NameCache.Reload();
			PackageCollection.ResetIndex();
		}
	}

	internal class UniqueTypeRegistry
	{
		/// <summary>
		/// These defaults stay in effect until LoadUniqueTypes reads the file.
		/// </summary>
		static UniqueTypeRegistry()
		{
			DelimitedSet defaults = new DelimitedSet("", ',');
			defaults.AddItems("BPMN2.0::DataStore");
			defaults.AddItems("BPMN2.0::DataObject");
			UniqueTypeRegistry.uniqueTypes = defaults;
		}

		public static void LoadUniqueTypes()
		{
			string text = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Sparx Systems\\EA\\UniqueTypeList.ini";
			try
			{
				// The second argument lets the reader detect the encoding from a byte order mark.
				// The defaults are cleared only once the file has opened, so a missing file leaves
				// them in place.
				using (StreamReader @object = new StreamReader(text, true))
				{
					UniqueTypeRegistry.uniqueTypes.Clear();
					while (@object.Peek() != -1)
					{
						// Each line of the file is passed to AddItems as one entry.
						UniqueTypeRegistry.uniqueTypes.AddItems(@object.ReadLine());
					}
					@object.Close();
				}
			}
			catch
			{
			}
		}

		public static bool IsUniqueType(string member)
		{
			return UniqueTypeRegistry.uniqueTypes.ContainsItem(member);
		}

		private static readonly DelimitedSet uniqueTypes;
	}

	/// <summary>
	/// Registers Fragment and Message so that a value typed as ModelBase is serialized with the
	/// members of its actual derived type.
	/// </summary>
	[JsonDerivedType(typeof(Fragment))]
	[JsonDerivedType(typeof(Message))]
	internal abstract class ModelBase
	{
		protected ModelBase()
		{
		}
	}

	internal class ParameterModel
	{
		public ParameterModel(EA.Parameter epParameter)
		{
			// The live parameter is kept so that Save can write changes back to it. The row
			// constructor leaves it null, and Save then returns false.
			this.parameter = epParameter;
			this.Order = this.parameter.Position;
			this.Name = this.parameter.Name;
			this.Type = this.parameter.Type;
			this.Description = NullableConverter.EmptyToNull(this.parameter.Notes);
			this.ClassifierId = NullableConverter.ParseNullableInt(this.parameter.ClassifierID);
		}

		public ParameterModel(StringPairList values)
		{
			// A null row leaves the defaults: order 0, empty name and type, and null description
			// and classifier.
			bool flag = values == null;
			if (!flag)
			{
				this.Order = values.GetInt("PS", 0);
				this.Name = values.GetText("NM", "");
				this.Type = values.GetText("TP", "");
				this.Description = NullableConverter.EmptyToNull(values.GetValue("NT", ""));
				this.ClassifierId = NullableConverter.ParseNullableInt(values.GetText("CID", ""));
			}
		}

		public bool Save()
		{
			bool flag = this.parameter == null;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				// Whether the parameter already had a GUID is read before any field is written,
				// and it is passed to LogChange.
				bool flag2 = this.parameter.ParameterGUID != "";
				this.parameter.Name = this.Name;
				this.parameter.Type = this.Type;
				// A null description is written back as an empty string, while a null ClassifierId
				// is written back as "0".
				this.parameter.Notes = ((this.Description == null) ? "" : this.Description);
				this.parameter.ClassifierID = string.Format("{0}", this.ClassifierId.GetValueOrDefault());
				this.parameter.Position = this.Order;
				// On failure the error text is both logged and recorded as the current error,
				// falling back to UpdateFailed.
				bool flag3 = !this.parameter.Update();
				if (flag3)
				{
					Logger.WriteError("Parameter.Update", this.parameter.GetLastError());
					ErrorMessages.SetErrorOrDefault(this.parameter.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
					result = false;
				}
				else
				{
					ModifyLog.LogChange("Parameter", this.parameter.Position, flag2);
					result = true;
				}
			}
			return result;
		}

		[JsonPropertyName("order")]
		public int Order
		{
			get
			{
				return this.order;
			}
			set
			{
				this.order = value;
			}
		}

		[JsonPropertyName("name")]
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		[JsonPropertyName("type")]
		public string Type
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}

		[JsonPropertyName("description")]
		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		/// <summary>
		/// This JSON name contains spaces, so clients must match it exactly.
		/// </summary>
		[JsonPropertyName("elementID of type")]
		public int? ClassifierId
		{
			get
			{
				return this.classifierId;
			}
			set
			{
				this.classifierId = value;
			}
		}

		private readonly EA.Parameter parameter;

		private int order;

		private string name = "";

		private string type = "";

		private string description;

		private int? classifierId;
	}

	internal class UnicodeStreamWriter
	{
		private readonly Stream outStream;

		private readonly UnicodeEncoding encoding;

		public UnicodeStreamWriter(Stream outStream)
		{
			this.outStream = outStream;
			this.encoding = new UnicodeEncoding();
		}

		public void Write(string outString)
		{
			// GetBytes emits UTF-16 little-endian without a byte order mark, and the stream is
			// flushed after every write.
			byte[] bytes = this.encoding.GetBytes(outString);
			this.outStream.Write(bytes, 0, bytes.Length);
			this.outStream.Flush();
		}
	}
}
