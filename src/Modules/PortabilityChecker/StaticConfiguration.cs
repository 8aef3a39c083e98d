using System.Collections.Generic;

namespace Pancake.Modules.PortabilityChecker
{
	/// <summary>
	/// Represents a <see cref="StaticConfiguration"/> that appear in the drop-down list of the portability checker
	/// </summary>
	public abstract class StaticConfiguration : Interfaces.IPortabilityCheckerConfiguration
	{
		public abstract string Name { get; }

		public IEnumerable<Base> Checkers => _checkers;

		/// <summary>
		/// Each call creates a new instance, so adding the same type twice registers two separate
		/// checkers.
		/// </summary>
		protected void Add<T>() where T : Base, new() => _checkers.Add(new T());

		protected void Add(Base checker) => _checkers.Add(checker);

		public virtual bool Hidden => false;

		private readonly List<Base> _checkers = new List<Base>();
	}
}
