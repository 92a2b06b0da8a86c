using System;
using System.Linq.Expressions;

namespace AutoSync.Helpers
{
    public static class BindingHelper
    {
        /// <summary>
        /// Name of the member a lambda such as () => Status reads; the boxing conversion of a value
        /// type member is looked through.
        /// </summary>
        public static string Name(this Expression<Func<object>> property)
        {
            var body = property.Body is UnaryExpression ? ((UnaryExpression)property.Body).Operand : property.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
