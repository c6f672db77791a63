/*
 * Gives entities with a 64-bit Id identity-based equality: two instances are equal when they are
 * the same reference, or when both have a nonzero, matching Id and one runtime type is assignable
 * from the other. Both == and Equals(object) end in the virtual Equals overload.
 */
using System;

namespace Fendevo.NetCore.O3App.Domain {
	/// <summary>
	/// entity base
	/// </summary>
	public abstract class Entity {
	}

	/// <summary>
	/// entity base for int64
	/// </summary>
	public abstract class EntityInt64 : Entity, IEntity<Int64> {
		/// <summary>
		///*** [Primary Key]: 主键
		/// </summary>
		public long Id { get; set; }

		public override bool Equals(object obj) {
			return Equals(obj as EntityInt64);
		}

		private static bool IsTransient(EntityInt64 obj) {
			return obj != null && Equals(obj.Id, default(Int64));
		}

		private Type GetUnproxiedType() {
			return GetType();
		}

		public virtual bool Equals(EntityInt64 other) {
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			if (!IsTransient(this) && !IsTransient(other) && Equals(Id, other.Id)) {
				var otherType = other.GetUnproxiedType();
				var thisType = GetUnproxiedType();
				return thisType.IsAssignableFrom(otherType) || otherType.IsAssignableFrom(thisType);
			}
			return false;
		}

		public override int GetHashCode() {
			// While Id is 0 the reference hash is used, so distinct unkeyed instances are not all
			// hashed alike.
			if (Equals(Id, default(Int64)))
				return base.GetHashCode();
			return Id.GetHashCode();
		}

		public static bool operator ==(EntityInt64 x, EntityInt64 y) {
			return Equals(x, y);
		}

		public static bool operator !=(EntityInt64 x, EntityInt64 y) {
			return !(x == y);
		}
	}
}
