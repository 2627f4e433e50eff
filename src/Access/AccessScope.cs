/*
 * Holds the outcome of a lookup as an immutable value. The private constructor is reached only
 * through four static factories. Each factory fills one kind of payload (a scope code, an account,
 * an empty name list or three strings), pairs it with a code and leaves the other fields null.
 */
using System.Collections.Generic;
using Advisor;

namespace Access
{
	internal sealed class AccessScope
	{
		private readonly ErrorCode scope;

		private readonly FileSpec account;

		private readonly List<string> names;

		private readonly string primaryValue;

		private readonly string secondaryValue;

		private readonly string tertiaryValue;

		public ErrorCode Scope()
		{
			return scope;
		}

		public FileSpec Account()
		{
			return account;
		}

		public List<string> Names
		{
			get
			{
				return names;
			}
		}

		public string PrimaryValue()
		{
			return primaryValue;
		}

		public string SecondaryValue()
		{
			return secondaryValue;
		}

		public string TertiaryValue()
		{
			return tertiaryValue;
		}

		/// <summary>
		/// Every field is assigned once here and never changed. The list reference is stored as
		/// passed in, so Names exposes that same list to callers.
		/// </summary>
		private AccessScope(ErrorCode scope, FileSpec account, List<string> cles, string primaryValue, string secondaryValue, string tertiaryValue)
		{
			this.scope = scope;
			this.account = account;
			names = cles;
			this.primaryValue = primaryValue;
			this.secondaryValue = secondaryValue;
			this.tertiaryValue = tertiaryValue;
		}

		/// <summary>
		/// Only this factory lets the caller choose the code. FromAccount, Empty and FromNames each
		/// fix their own code.
		/// </summary>
		public static AccessScope FromScope(ErrorCode scope)
		{
			return new AccessScope(scope, null, null, null, null, null);
		}

		public static AccessScope FromAccount(FileSpec compte)
		{
			return new AccessScope(ErrorCode.None, compte, null, null, null, null);
		}

		/// <summary>
		/// Only factory that gives a non-null Names list. It starts empty, so callers of this case
		/// can iterate it without a null check.
		/// </summary>
		public static AccessScope Empty()
		{
			return new AccessScope(ErrorCode.Conflict, null, new List<string>(), null, null, null);
		}

		public static AccessScope FromNames(string primary, string secondary, string tertiary)
		{
			return new AccessScope(ErrorCode.Unknown, null, null, primary, secondary, tertiary);
		}
	}
}
