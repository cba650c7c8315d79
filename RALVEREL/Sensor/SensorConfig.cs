/*
 * Base for settings classes in which each setting field name has a default field _name. The
 * constructor and set_to_default copy every default into its setting by reflection. This works
 * inside the base constructor because C# runs a derived class's field initializers before it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RALVEREL.Sensor
{
	public class SensorConfig
	{
		public SensorConfig()
		{
			set_from_fields();
		}

		public virtual void set_to_default()
		{
			set_from_fields();
		}

		// Copies each field named "_name" into the field "name".
		protected void set_from_fields()
		{
			FieldInfo[] fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

			Dictionary<string, FieldInfo> default_fields = new Dictionary<string, FieldInfo>();
			foreach (FieldInfo field in fields.Where(f => f.Name.StartsWith("_")))
				default_fields.Add(field.Name, field);

			Dictionary<string, FieldInfo> value_fields = new Dictionary<string, FieldInfo>();
			foreach (FieldInfo field in fields.Where(f => !f.Name.StartsWith("_")))
				value_fields.Add(field.Name, field);

			foreach (string name in default_fields.Keys)
			{
				// For example, _gain holding 4 sets gain to 4; a default with no matching setting
				// is ignored.
				string value_name = name.Substring(1);
				if (value_fields.ContainsKey(value_name))
					value_fields[value_name].SetValue(this, default_fields[name].GetValue(this));
			}
		}
	}
}
