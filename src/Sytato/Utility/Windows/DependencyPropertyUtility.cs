using System;
using System.Windows;

namespace Sytato.Utility.Windows
{
	public static class DependencyPropertyUtility
	{
		/// <summary>
		/// Registers a property of TOwner whose changes call the handler that fnGetChangedHandler picks from
		/// the changed instance, with the old and the new value.
		/// </summary>
		public static DependencyProperty Register<TValue, TOwner>(string strName, TValue defaultValue, Func<TOwner, Action<TValue, TValue>> fnGetChangedHandler)
			where TOwner : DependencyObject
		{
			return DependencyProperty.Register(strName, typeof(TValue), typeof(TOwner), new PropertyMetadata(defaultValue,
				(d, e) => fnGetChangedHandler((TOwner)d)((TValue)e.OldValue, (TValue)e.NewValue)));
		}
	}
}
