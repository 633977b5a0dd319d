/*
 * Window base class that raises PropertyChanged for its own properties, either by name or from a
 * lambda such as () => Showing. When no name is passed, the compiler fills in the calling member's
 * name. For a lambda, the member name is pulled out of the expression tree.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace FennoNo.SmartJobManager.Windows.UI
{
    public class PropertyChangedWindow : Window, INotifyPropertyChanged
    {
        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            NotifyOfPropertyChange(GetMemberInfo(property).Name);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Unwraps a conversion node if the lambda body has one, then reads the member; for ()
        /// =&gt; Showing the result is the Showing property. A body that is not a member access
        /// fails the cast with InvalidCastException.
        /// </summary>
        private MemberInfo GetMemberInfo(System.Linq.Expressions.Expression expression)
        {
            var lambdaExpression = (LambdaExpression)expression;
            return (lambdaExpression.Body is UnaryExpression ? (MemberExpression)((UnaryExpression)lambdaExpression.Body).Operand : (MemberExpression)lambdaExpression.Body).Member;
        }
    }
}
