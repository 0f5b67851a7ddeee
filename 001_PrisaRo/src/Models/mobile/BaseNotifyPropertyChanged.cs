/*
 * Base class for models that raise PropertyChanged by property name.
 */
using System;
using System.ComponentModel;

namespace PrisaRo.Models
{
	public class BaseNotifyPropertyChanged : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void NotifyPropertyChanged(String propertyName)
		{
			// Copying the handler first stops a concurrent unsubscribe from nulling it between the
			// check and the call.
			var propertyChanged = PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
