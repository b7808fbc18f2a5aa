// Stand-in for CefSharp.dll's JavascriptObjectRepository, BindingOptions and
// CefSharp.Event.JavascriptBindingEventArgs (CefSharp, the Chromium embedding). It keeps the
// objects registered with it and plays the page's side: BindObjectAsync asks for objects by name
// as a page's CefSharp.BindObjectAsync does (raising ResolveObject for names not yet registered),
// and CallAsync calls a bound method by its JavaScript (camelCase) name on a thread-pool thread,
// converting the arguments and awaiting a returned Task, as a page's promise does.
using CefSharp.Event;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace CefSharp.Event
{
	public class JavascriptBindingEventArgs : EventArgs
	{
		public JavascriptBindingEventArgs(IJavascriptObjectRepository objectRepository, string name)
		{
			this.ObjectRepository = objectRepository;
			this.ObjectName = name;
		}

		public IJavascriptObjectRepository ObjectRepository { get; }
		public string ObjectName { get; }
	}
}

namespace CefSharp
{
	public class BindingOptions
	{
		public static BindingOptions DefaultBinder { get; } = new BindingOptions();
	}

	public interface IJavascriptObjectRepository
	{
		/// <summary>Raised when a page asks for an object that is not registered ("All" when it names none).</summary>
		event EventHandler<JavascriptBindingEventArgs> ResolveObject;
		void Register(string name, object objectToBind, bool isAsync, BindingOptions options);
		/// <summary>Binds objects as a page's CefSharp.BindObjectAsync(names) does; true when each named one (or, naming none, any) is bound.</summary>
		Task<bool> BindObjectAsync(params string[] names);
		/// <summary>Calls a bound method by its JavaScript name (first letter lower case) as a page does.</summary>
		Task<object> CallAsync(string objectName, string methodName, params object[] args);
	}

	public class JavascriptObjectRepository : IJavascriptObjectRepository
	{
		/// <summary>The name ResolveObject carries when a page binds without naming objects.</summary>
		public const string AllObjects = "All";

		private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

		public event EventHandler<JavascriptBindingEventArgs> ResolveObject;

		public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			if (objectToBind == null)
				throw new ArgumentNullException("objectToBind");
			lock (this.objects)
			{
				if (this.objects.ContainsKey(name))
					throw new ArgumentException("Object already bound with name:" + name, "name");
				this.objects.Add(name, objectToBind);
			}
		}

		private bool IsBound(string name)
		{
			lock (this.objects)
				return this.objects.ContainsKey(name);
		}

		public Task<bool> BindObjectAsync(params string[] names)
		{
			return Task.Run(() =>
			{
				if (names == null || names.Length == 0)
				{
					lock (this.objects)
						if (this.objects.Count > 0)
							return true;
					this.ResolveObject?.Invoke(this, new JavascriptBindingEventArgs(this, AllObjects));
					lock (this.objects)
						return this.objects.Count > 0;
				}

				foreach (string name in names)
				{
					if (!this.IsBound(name))
						this.ResolveObject?.Invoke(this, new JavascriptBindingEventArgs(this, name));
				}
				return names.All(this.IsBound);
			});
		}

		public Task<object> CallAsync(string objectName, string methodName, params object[] args)
		{
			object target;
			lock (this.objects)
			{
				if (!this.objects.TryGetValue(objectName, out target))
					return Task.FromException<object>(new InvalidOperationException("No object is bound as \"" + objectName + "\"; a page binds it with BindObjectAsync first"));
			}
			args = args ?? new object[] { null };

			// Public instance methods, under the name a page sees: the first letter in lower case.
			foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
			{
				if (method.IsSpecialName || method.DeclaringType == typeof(object) || ToJavascriptName(method.Name) != methodName)
					continue;
				object[] converted = ConvertArguments(method.GetParameters(), args);
				if (converted != null)
					return Task.Run(() => InvokeAsync(method, target, converted));
			}
			return Task.FromException<object>(new MissingMethodException("\"" + objectName + "\" has no method " + methodName + " taking these " + args.Length + " arguments"));
		}

		private static string ToJavascriptName(string name)
		{
			return name.Length == 0 ? name : Char.ToLowerInvariant(name[0]) + name.Substring(1);
		}

		private static async Task<object> InvokeAsync(MethodInfo method, object target, object[] args)
		{
			object result;
			try
			{
				result = method.Invoke(target, args);
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}

			// A returned Task is awaited and its result handed back, as the page's promise resolves.
			if (result is Task task)
			{
				await task.ConfigureAwait(false);
				Type type = method.ReturnType;
				return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>) ? type.GetProperty("Result").GetValue(task) : null;
			}
			return result;
		}

		/// <summary>
		/// The arguments in the parameters' types, missing optional ones filled with their
		/// defaults; null when the arguments don't fit the parameters. Numbers convert between
		/// number types (and to enums); other values must already be of the parameter's type.
		/// </summary>
		private static object[] ConvertArguments(ParameterInfo[] parameters, object[] args)
		{
			if (args.Length > parameters.Length)
				return null;
			var converted = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				if (i >= args.Length)
				{
					if (!parameters[i].HasDefaultValue)
						return null;
					converted[i] = parameters[i].DefaultValue;
					continue;
				}

				object value = args[i];
				Type type = parameters[i].ParameterType;
				Type underlying = Nullable.GetUnderlyingType(type) ?? type;
				if (value == null)
				{
					if (type.IsValueType && underlying == type)
						return null;
					converted[i] = null;
				}
				else if (type.IsInstanceOfType(value))
					converted[i] = value;
				else if (IsNumber(value.GetType()) && underlying.IsEnum)
					converted[i] = Enum.ToObject(underlying, Convert.ChangeType(value, Enum.GetUnderlyingType(underlying), CultureInfo.InvariantCulture));
				else if (IsNumber(value.GetType()) && IsNumber(underlying))
					converted[i] = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
				else
					return null;
			}
			return converted;
		}

		private static bool IsNumber(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
				case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
				case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
					return !type.IsEnum;
				default:
					return false;
			}
		}
	}
}
