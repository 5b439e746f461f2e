using System;
using System.Linq.Expressions;
using System.Reflection;
using Xamarin.Forms;

namespace Syvatec.Forms.Helpers
{
    /// <summary>
    /// Extended bindable object.
    /// </summary>
    public abstract class ExtendedBindableObject : BindableObject
    {
        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="property">Property.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            // Takes the property name from a lambda such as () => Title, so renaming the property
            // keeps the notification in step.
            var name = GetMemberInfo(property).Name;
            OnPropertyChanged(name);
        }

        /// <summary>
        /// Gets the member info.
        /// </summary>
        /// <returns>The member info.</returns>
        /// <param name="expression">Expression.</param>
        private MemberInfo GetMemberInfo(Expression expression)
        {
            MemberExpression operand;
            LambdaExpression lambdaExpression = (LambdaExpression)expression;
            // A cast in the lambda, such as T given as object for an int property, wraps the
            // member in a Convert node that is unwrapped here. Any body that is not a member
            // access throws InvalidCastException.
            if (lambdaExpression.Body is UnaryExpression)
            {
                var unaryExpression = (UnaryExpression)(lambdaExpression.Body);
                operand = (MemberExpression)(unaryExpression.Operand);
            }
            else
            {
                operand = (MemberExpression)(lambdaExpression.Body);
            }
            return operand.Member;
        }
    }
}
