// Stand-in for the framework's System.Management, whose ManagementObjectSearcher.Get() throws
// NotImplementedException under Mono. It answers the one query the launcher makes,
// "SELECT * FROM Win32_Process WHERE ParentProcessId=N", with the processes under /proc whose
// parent is N.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementObjectSearcher : IDisposable
	{
		const string ParentCondition = "ParentProcessId=";
		readonly string _query;

		public ManagementObjectSearcher(string queryString)
		{
			_query = queryString;
		}

		public ManagementObjectCollection Get()
		{
			uint parentProcessId = uint.Parse(_query.Substring(_query.IndexOf(ParentCondition) + ParentCondition.Length).Trim());
			var children = new List<ManagementObject>();
			foreach (string directory in Directory.GetDirectories("/proc"))
			{
				uint processId;
				if (!uint.TryParse(Path.GetFileName(directory), out processId))
					continue;
				string stat;
				try
				{
					stat = File.ReadAllText(directory + "/stat");
				}
				catch (IOException)
				{
					continue; // the process ended meanwhile
				}
				// "pid (name) state ppid ...": the name may hold spaces and parentheses, so the
				// fields are counted from the last ')'.
				string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
				if (uint.Parse(fields[1]) == parentProcessId)
					children.Add(new ManagementObject(processId));
			}
			return new ManagementObjectCollection(children);
		}

		// Nothing to release: the searcher holds only its query.
		public void Dispose()
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
	{
		readonly List<ManagementObject> _objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			_objects = objects;
		}

		public int Count
		{
			get { return _objects.Count; }
		}

		public IEnumerator<ManagementObject> GetEnumerator()
		{
			return _objects.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		// Nothing to release: the list is read from /proc in full.
		public void Dispose()
		{
		}
	}

	public class ManagementObject
	{
		readonly uint _processId;

		internal ManagementObject(uint processId)
		{
			_processId = processId;
		}

		public object this[string propertyName]
		{
			get
			{
				if (propertyName != "ProcessId")
					throw new ArgumentException("Not found: " + propertyName);
				return _processId;
			}
		}
	}
}
