using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Platform.Diagnostics
{
    /// <summary>
    /// Argument checks. Each throws an ArgumentException naming the argument when the check fails;
    /// the IsNotNull forms return the value so it can be assigned in the same statement.
    /// </summary>
    public static class Require
    {
        public static T IsNotNull<T>(T value)
        {
            return IsNotNull(value, "value");
        }

        public static T IsNotNull<T>(T value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            return value;
        }

        /// <summary>
        /// member names the argument, e.g. () =&gt; owner; message, when given, says where.
        /// </summary>
        public static T IsNotNull<T>(T value, Expression<Func<T>> member, string message = null)
        {
            if (value == null) throw new ArgumentNullException(NameOf(member), message ?? "Value cannot be null.");
            return value;
        }

        public static string IsNotEmpty(string value, Expression<Func<string>> member)
        {
            IsNotNull(value, member);
            if (value.Length == 0) throw new ArgumentException("Value cannot be empty.", NameOf(member));
            return value;
        }

        public static string IsNotNullOrEmpty(string value, Expression<Func<string>> member)
        {
            return IsNotEmpty(value, member);
        }

        public static void AreEqual<T>(T expected, T actual, string name, string message)
        {
            if (!EqualityComparer<T>.Default.Equals(expected, actual)) throw new ArgumentException(message, name);
        }

        public static void AreNotEqual<T>(T notExpected, T actual, string name, string message)
        {
            if (EqualityComparer<T>.Default.Equals(notExpected, actual)) throw new ArgumentException(message, name);
        }

        internal static string NameOf<T>(Expression<Func<T>> member)
        {
            var body = member.Body as MemberExpression;
            return body != null ? body.Member.Name : member.Body.ToString();
        }
    }
}
