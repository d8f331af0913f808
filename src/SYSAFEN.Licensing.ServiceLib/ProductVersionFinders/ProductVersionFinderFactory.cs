/*
 * Maps product identifiers to finder types and creates finders on demand. The first read of
 * Default builds the single instance and, by reflection, calls the static Register of every
 * concrete IProductVersionFinder in this assembly, which calls back into Default to add names and
 * GUIDs to one shared case-insensitive dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	public class ProductVersionFinderFactory
	{
		private static Dictionary<string, Type> _registeredTypes = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
		private static ProductVersionFinderFactory _default;

		private ProductVersionFinderFactory()
		{
		}

		public static ProductVersionFinderFactory Default
		{
			get
			{
				// _default is assigned before RegisterAllTypes runs, so the Register methods that
				// read Default get this instance instead of entering this branch again.
				if (_default == null)
				{
					_default = new ProductVersionFinderFactory();
					ProductVersionFinderFactory.Default.RegisterAllTypes();
				}
				return _default;
			}
		}

		private void RegisterAllTypes()
		{
			var interfaceType = typeof(IProductVersionFinder);
			var productVersionFinders = GetType().Assembly.GetTypes().Where(t => interfaceType.IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

			foreach (var t in productVersionFinders)
			{
				// Each concrete implementer must declare a public static Register; without one
				// GetMethod returns null and Invoke throws.
				t.GetMethod("Register").Invoke(null, null);
			}
		}

		public void Register<T>(string id)
		{
			Type type = typeof(T);
			if (type.IsAbstract || type.IsInterface)
				throw new ArgumentException("Cannot create instance of interface or abstract class");

			// Add throws ArgumentException when the id, compared ignoring case, is already taken.
			_registeredTypes.Add(id, type);
		}

		public void Register<T>(Guid id)
		{
			Register<T>(GuidToString(id));
		}

		public IProductVersionFinder Create(string id)
		{
			Type t;
			if (!_registeredTypes.TryGetValue(id, out t))
				throw new UnsupportedProductVersionFinderException(id);

			// Each call builds a new instance, which needs a public parameterless constructor.
			return (IProductVersionFinder)Activator.CreateInstance(t);
		}

		public IProductVersionFinder Create(Guid id)
		{
			return Create(GuidToString(id));
		}

		private static string GuidToString(Guid guid)
		{
			// The "B" format adds braces, e.g. "{85c2531f-dc63-44df-a98b-aa871ae1fa69}", so
			// Register(Guid) and Create(Guid) produce matching keys.
			return guid.ToString("B", CultureInfo.InvariantCulture);
		}
	}

	[Serializable]
	class UnsupportedProductVersionFinderException : Exception
	{
		public object typeIdentifier;

		public UnsupportedProductVersionFinderException(object typeIdentifier)
		{
			this.typeIdentifier = typeIdentifier;
		}
	}
}
