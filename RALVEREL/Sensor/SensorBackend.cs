/*
 * Base for sensor backends that decode readings, send commands through the packet engine and
 * publish decoded frames via DataReady. bind_packet_engine gives a backend the engine's write
 * method and its shared reply packet. bind_frontend fills a frontend's be_ delegate fields from
 * this backend's methods of the same name. The static helper binds several backends to one
 * frontend and throws, listing the expected signatures, when no backend implements a be_ field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using RALVEREL.DataStructs;

namespace RALVEREL.Sensor
{
	public abstract class SensorBackend
	{
		protected SensorConfig _config;
		protected Func<Packet, SensorResultType> write;
		protected SensorDataEvent data_event = new SensorDataEvent();

		public abstract void Cleanup(IOPipeline IOPipeline);

		public SensorBackend(SensorConfig config)
		{
			_config = config;
		}

		public SensorConfig config
		{
			get { return _config; }
		}

		public void bind_packet_engine(PacketEngine packet_engine)
		{
			// Call this after the engine's init; before init, PacketReply is still null and would
			// be captured as null.
			write = packet_engine.write;
			packet_reply = packet_engine.PacketReply;
		}

		protected Packet packet_reply { get; set; }

		public event EventHandler<SensorDataEvent> DataReady;

		public virtual bool init_pre_program(IOPipeline IOPipeline)
		{
			return true;
		}

		public virtual ResultUser init_post_program(IOPipeline IOPipeline)
		{
			return ResultUser.Success;
		}

		protected void raise_data_ready(object dataframe)
		{
			// The same event object is reused for every frame, so a handler sees its data replaced
			// by the next frame.
			data_event.data = dataframe;
			DataReady?.Invoke(this, data_event);
		}

		public virtual bool packet_is_reading(int header)
		{
			// By default no header is claimed, so a backend that does not override these methods
			// receives no readings.
			return false;
		}

		public virtual int packet_reading_payload_size(int header)
		{
			return -1;
		}

		public virtual void packet_handle_reading(Packet packet)
		{
		}

		// Binds the frontend "be_" delegate fields to the backend "be_" methods of the same name.
		// Returns the names of the frontend fields this backend does not implement.
		public HashSet<string> bind_frontend(ISensorFrontent frontend)
		{
			Dictionary<string, FieldInfo> frontend_fields_info = new Dictionary<string, FieldInfo>();
			// Non-public fields are gathered too, so they can be reported instead of being
			// skipped.
			foreach (FieldInfo field in frontend.GetType()
				.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(prop => prop.Name.StartsWith("be_")))
			{
				frontend_fields_info.Add(field.Name, field);
			}

			Dictionary<string, MethodInfo> backend_methods_info = new Dictionary<string, MethodInfo>();
			foreach (MethodInfo method in GetType()
				.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(prop => prop.Name.StartsWith("be_")))
			{
				// Two be_ methods that share a name, such as overloads, make Add throw
				// ArgumentException.
				backend_methods_info.Add(method.Name, method);
			}

			HashSet<string> frontend_names = new HashSet<string>(frontend_fields_info.Keys);
			HashSet<string> backend_names = new HashSet<string>(backend_methods_info.Keys);
			IEnumerable<string> matched = frontend_names.Intersect(backend_names);
			HashSet<string> unmatched = new HashSet<string>(frontend_names.Except(backend_names));

			foreach (FieldInfo field in matched.Select(name => frontend_fields_info[name]))
			{
				if (!field.IsPublic)
					throw new SensorBackendBindingException(frontend.GetType().Name + "." + field.Name + " is not Public.");

				Type field_type = field.FieldType;
				MethodInfo method = backend_methods_info[field.Name];
				Delegate handler;
				try
				{
					// Binds the method to this instance; an incompatible signature throws
					// ArgumentException, which is rethrown naming both members.
					handler = Delegate.CreateDelegate(field_type, this, method);
				}
				catch (ArgumentException)
				{
					throw new SensorBackendBindingException("Mismatched parameters or return types between\n "
						+ frontend.GetType().Name + "." + field.Name + "\n "
						+ GetType().Name + "." + method.Name + "\n");
				}

				MemberExpression field_expression = Expression.Field(Expression.Constant(frontend, frontend.GetType()), field);
				Expression value_expression = Expression.Convert(Expression.Constant(handler), field.FieldType);
				// Compiles and runs frontend.field = handler. With several backends each bind
				// overwrites the field, so the last backend in the array wins.
				Expression.Lambda<Action>(Expression.Assign(field_expression, value_expression)).Compile().Invoke();
			}
			return unmatched;
		}

		public static void bind_sensor_backends_to_frontent(SensorBackend[] backends, ISensorFrontent frontend)
		{
			List<HashSet<string>> unmatched_sets = new List<HashSet<string>>(backends.Select(b => b.bind_frontend(frontend)));
			// A name is reported only if every backend left it unmatched, so the intersection is
			// folded into the first set.
			for (int i = 1; i < unmatched_sets.Count; i++)
				unmatched_sets[0] = new HashSet<string>(unmatched_sets[0].Intersect(unmatched_sets[i]));

			// With no backends, or no missing names, the method returns quietly.
			HashSet<string> unmatched = unmatched_sets.Count > 0 ? unmatched_sets[0] : null;
			if (unmatched == null || !unmatched.Any())
				return;

			StringBuilder message = new StringBuilder();
			message.AppendLine(string.Format("No class deriving {0} is implementing", typeof(SensorBackend))
				+ string.Format(" the following public methods, required by {0}", frontend.GetType())
				+ string.Format(" (the classes deriving {0} also need to be included in the IOPipeline constructor parameter 'sensor_backends'):", typeof(SensorBackend)));

			foreach (string name in unmatched)
			{
				string type_name = frontend.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FieldType.ToString();
				Regex generic_regex = new Regex("^(.+)`");
				Match generic_match = generic_regex.Match(type_name);
				string generic_name = generic_match.Success ? generic_match.Groups[1].Value : null;
				Regex args_regex = new Regex("\\[(.*)\\]");
				// Splits a type string such as System.Func`2[System.Int32,System.Boolean] into the
				// name before the backtick and the arguments inside the brackets. A non-generic
				// type keeps its full name and gets empty arguments.
				string type_args = args_regex.Match(type_name).Groups[1].Value;
				if (generic_name == null)
					generic_name = type_name;

				if (generic_name == "System.Action")
				{
					// A plain System.Action prints with empty parentheses.
					message.AppendLine("void " + name + "(" + type_args + ")");
				}
				else
				{
					if (generic_name == "System.Func")
					{
						string[] args = type_args.Split(',');
						if (args.Length != 0)
						{
							// The last Func argument is the return type, so the example above
							// prints System.Boolean name(System.Int32).
							message.Append(args[args.Length - 1] + " " + name + "(");
							for (int i = 0; i < args.Length - 1; i++)
							{
								message.Append(args[i]);
								if (i < args.Length - 2)
									message.Append(",");
							}
							message.AppendLine(")");
							continue;
						}
					}
					// Other delegate types are listed by their raw type name.
					message.AppendLine("fail: " + type_name + " " + name);
				}
			}
			throw new SensorBackendBindingException(message.ToString());
		}

		public class SensorBackendBindingException : Exception
		{
			private string error;

			public SensorBackendBindingException(string error)
			{
				this.error = error;
			}

			public override string Message
			{
				// Prepends the binding text to the base message.
				get { return error + " " + base.Message; }
			}
		}
	}
}
