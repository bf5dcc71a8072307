using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Renrenex.LanguageExtensions
{
    /// <summary>
    /// Reads the property path of a lambda such as x => x.Customer.Name, looking through the
    /// conversion to object that boxing lambdas add.
    /// </summary>
    public static class ExpressionExtensions
    {
        public static string GetPropertyNameFromExpression(this LambdaExpression expression)
            => GetMemberExpression(expression.Body)?.Member.Name;

        public static PropertyInfo GetPropertyInfoFromExpression(this LambdaExpression expression)
            => GetMemberExpression(expression.Body)?.Member as PropertyInfo
               ?? throw new ArgumentException($"Expression '{expression}' does not refer to a property.");

        /// <summary>
        /// Outermost property first: x => x.Customer.Address gives Customer, then Address.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetPropertyInfoChainFromExpression<TSource, TProperty>(this LambdaExpression expression)
        {
            var chain = new List<PropertyInfo>();
            for (var member = GetMemberExpression(expression.Body); member != null; member = GetMemberExpression(member.Expression))
            {
                chain.Insert(0, member.Member as PropertyInfo ?? throw new ArgumentException($"Expression '{expression}' does not refer to a property."));
            }
            return chain;
        }

        private static MemberExpression GetMemberExpression(Expression body)
        {
            while (body is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
                body = unary.Operand;
            return body as MemberExpression;
        }
    }
}
