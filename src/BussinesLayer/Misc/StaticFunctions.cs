using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Quaretix.InShop.Misc.General
{
    /// <summary>
    /// Helpers shared by the business layer and the data exchange.
    /// </summary>
    public static class StaticFunctions
    {
        /// <summary>
        /// Value of the attribute of the given name (any letter case: the document reader keeps root attributes in lower case),
        /// or the default where the node has no such attribute.
        /// </summary>
        public static string GetAttributeValue(XmlNode node, string name, string defaultValue = null)
        {
            if (node == null || node.Attributes == null)
                return defaultValue;
            foreach (XmlAttribute attr in node.Attributes)
            {
                if (string.Equals(attr.Name, name, StringComparison.OrdinalIgnoreCase))
                    return attr.Value;
            }
            return defaultValue;
        }

        /// <summary>
        /// An attribute that is absent or empty, or whose text fails with FormatException or
        /// ArgumentException, gives the default. An OverflowException, for a number too large for
        /// the type, is not caught and reaches the caller.
        /// </summary>
        public static object GetAttributeValue(XmlNode node, string name, Type type, object defaultValue)
        {
            string value = GetAttributeValue(node, name, (string)null);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            try
            {
                return ConvertToSystemType(value, type);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Text of the child element of the given name, null where there is none.
        /// </summary>
        public static string GetNodeValue(XmlNode node, string name)
        {
            XmlNode child = node == null ? null : node.SelectSingleNode(name);
            return child == null ? null : child.InnerText;
        }

        public static bool BoolFromString(string value)
        {
            return BoolFromString(value, false);
        }

        public static bool BoolFromString(string value, bool defaultValue)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            // Letter case and surrounding blanks are ignored. Text outside both word sets, such as
            // "2", gives the default.
            switch (value.Trim().ToLowerInvariant())
            {
                case "1": case "true": case "yes": case "y": case "on":
                    return true;
                case "0": case "false": case "no": case "n": case "off":
                    return false;
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// Converts the exchange text of a value (invariant culture) to the given type.
        /// </summary>
        public static object ConvertToSystemType(string value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            // Null text for any type, and empty text for a non-string type, give the type's
            // default: 0 for int, and null for int? or a reference type.
            if (value == null || (value.Length == 0 && target != typeof(string)))
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (target == typeof(string))
                return value;
            if (target == typeof(bool))
                return BoolFromString(value);
            if (target.IsEnum)
                return Enum.Parse(target, value, true);
            if (target == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (target == typeof(Guid))
                return new Guid(value);
            // A decimal comma becomes a point, so "12,5" reads as 12.5. Text with a thousands
            // comma, such as "1,234.5", becomes "1.234.5" and throws FormatException.
            return Convert.ChangeType(value.Trim().Replace(',', '.'), target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits "name=value" at its first '='.
        /// </summary>
        public static string[] SplitNameValue(string nameValue)
        {
            // Only the first '=' splits, so "a=b=c" gives "a" and "b=c". Text without '=' gives
            // the whole trimmed text and an empty value.
            int pos = nameValue.IndexOf('=');
            if (pos < 0)
                return new string[] { nameValue.Trim(), string.Empty };
            return new string[] { nameValue.Substring(0, pos).Trim(), nameValue.Substring(pos + 1).Trim() };
        }

        /// <summary>
        /// Looks for the text in the exception and its inner exceptions: in their message, and where asked in the type name,
        /// source, stack trace, help link.
        /// </summary>
        public static bool ExceptionDeepSearch(Exception e, string text, bool inTypeName = false, bool inSource = false,
            bool inStackTrace = false, bool inHelpLink = false, bool inMessage = true, bool ignoreCase = true)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Only the InnerException chain is walked, one exception per level.
            for (Exception ex = e; ex != null; ex = ex.InnerException)
            {
                if ((inMessage && Contains(ex.Message, text, comparison))
                    || (inTypeName && Contains(ex.GetType().Name, text, comparison))
                    || (inSource && Contains(ex.Source, text, comparison))
                    || (inStackTrace && Contains(ex.StackTrace, text, comparison))
                    || (inHelpLink && Contains(ex.HelpLink, text, comparison)))
                    return true;
            }
            return false;
        }

        static bool Contains(string where, string text, StringComparison comparison)
        {
            // An unset part (Source, StackTrace or HelpLink can be null) counts as no match
            // instead of throwing.
            return where != null && where.IndexOf(text, comparison) >= 0;
        }

        /// <summary>
        /// Text of the exception and, where asked, of its inner exceptions, with their type names and stack traces.
        /// </summary>
        public static string ExceptionsToString(Exception e, bool withInner, bool withTypeNames, bool withStackTrace)
        {
            StringBuilder sb = new StringBuilder();
            // With withInner false the loop runs once. Each later exception starts on a new line.
            for (Exception ex = e; ex != null; ex = withInner ? ex.InnerException : null)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);
                if (withTypeNames)
                    sb.Append(ex.GetType().Name).Append(": ");
                sb.Append(ex.Message);
                if (withStackTrace && ex.StackTrace != null)
                    sb.Append(Environment.NewLine).Append(ex.StackTrace);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// List of strings, each kept once (letter case ignored).
    /// </summary>
    public class UniqueList : List<string>
    {
        /// <summary>
        /// This hides List&lt;string&gt;.Add with new. Only calls made through a UniqueList
        /// reference skip duplicates; calls through List&lt;string&gt;, AddRange or Insert still
        /// add them.
        /// </summary>
        public new void Add(string value)
        {
            if (!Contains(value))
                base.Add(value);
        }

        public new bool Contains(string value)
        {
            // This is a linear scan, so every Add costs time in proportion to the list length.
            return Exists(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
