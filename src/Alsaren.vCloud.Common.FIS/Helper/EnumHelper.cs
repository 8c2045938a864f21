/*
 * Converts between enum values and their Description text, their integer values and their names,
 * using reflection and the framework's Enum parsing.
 */
using System;

namespace Alsaren.vCloud.Common.FIS.Helper
{
    static class EnumHelper
    {
        /// <summary>
        /// 根据enum的value获取Description的描述信息
        /// </summary>
        public static string GetEnumDescription(this Enum enumValue)
        {
            string str = enumValue.ToString();
            var field = enumValue.GetType().GetField(str);

            object[] descriptionAttribute = field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            // With no DescriptionAttribute on the member, the member name itself is returned;
            // otherwise only the first attribute's text is used.
            if (descriptionAttribute == null || descriptionAttribute.Length == 0)
            {
                return str;
            }
            else
            {
                return ((System.ComponentModel.DescriptionAttribute)descriptionAttribute[0]).Description;
            }
        }

        public static T GetEnumByIndex<T>(this int enumValue)
        {
            // An int with no named member yields a null name, so Enum.Parse throws.
            var enumStr = typeof(T).GetEnumName(enumValue);
            return (T)Enum.Parse(typeof(T), enumStr);
        }

        public static T? GetEnumByString<T>(string enumValue) where T : struct
        {
            T k;
            // This TryParse overload is case-sensitive and accepts numeric strings even when no
            // member has that value; unparseable text returns null.
            if (Enum.TryParse(enumValue, out k))
            {
                return k;
            }
            return null;
        }
    }
}
