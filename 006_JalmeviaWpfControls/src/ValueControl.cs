/*
 * Hosts an editor chosen at run time for a data type. Setting DataType or DisplayName schedules a
 * single rebuild on the dispatcher, which asks ControlFactory for an editor and shows either that
 * editor or an error label. Value, Clear and IsReadOnly pass through to the inner IValueControl;
 * while a rebuild is pending, Value and Clear are queued so that they reach the new editor.
 * Changes are detected when the inner editor raises ValueChanged or focus leaves, by comparison
 * with the last seen value, and are reported through direct routed events.
 */
using System;
using System.Windows; 
using System.Windows.Input; 
using System.Windows.Controls;
using Jalmevia.WpfControls;

namespace Jalmevia.WpfControls
{
	public class ValueControl: UserControl, IValueControl, IHasDisplayName
	{
		public Jalmevia.DataTypes.TypeWrapper DataType
		{
			get
			{
				return (Jalmevia.DataTypes.TypeWrapper)fDataType;
			}
			set
			{
				fDataType=(System.Type)value;
				p_MustRecreate();
			}
		}

		public string DisplayName
		{
			get
			{
				return fDisplayName;
			}
			set
			{
				fDisplayName=value;
				p_MustRecreate();
			}
		}

		private void p_MustRecreate()
		{
			// The flag collapses several property sets within one dispatcher turn into a single
			// rebuild; for example, setting DataType and then DisplayName queues p_DoRecreate only
			// once.
			if(fMustRecreate) return;
			fMustRecreate=true;
			Dispatcher.BeginInvoke(new Action(p_DoRecreate), new object[] {} );
		}

		private void p_DoRecreate()
		{
			if(!fMustRecreate) return;
			// The flag is cleared before building so that any later DataType or DisplayName set
			// schedules a fresh rebuild.
			fMustRecreate=false;

			System.Type dataType=fDataType;
			// With no type, the control shows nothing and Value reads null.
			if(dataType==null) {Content=null; fInnerValueControl=null; return;}

			UIElement newContent=ControlFactory.TryCreate(dataType, fDisplayName);

			if(newContent!=null)
			{
				// The factory's result must implement IValueControl, or this cast throws.
				this.fInnerValueControl=(IValueControl)newContent;
				// Reapplies a read-only state that was set before this editor existed.
				if(IsReadOnly) fInnerValueControl.IsReadOnly=true;

				{
					IHasValueChanged innerControlHasValueChanged=newContent as IHasValueChanged;
					// Editors without IHasValueChanged are checked only when keyboard focus
					// leaves.
					if(innerControlHasValueChanged!=null) innerControlHasValueChanged.ValueChanged+=p_ValueChanged;
				}
			}
			else
			{
				Label errorLabel=new Label();
				errorLabel.Content="There is not a registered editor for "+dataType.FullName+".";
				newContent=errorLabel;
				fInnerValueControl=null;
			}

			Content=newContent;
		}
		private IValueControl fInnerValueControl;
		private System.Type fDataType;
		private string fDisplayName;
		private bool fMustRecreate;
		private object fOldValue;

		private void p_ValueChanged(object sender, RoutedEventArgs args)
		{
			p_CheckValueChanged();
		}

		private void p_CheckValueChanged()
		{
			object value;

			try
			{
				value=this.Value;
			}
			catch(Exception exception)
			{
				ValueExceptionEventArgs ValueExceptionEventArgs=new ValueExceptionEventArgs();
				ValueExceptionEventArgs.Exception=exception;
				OnValueChangeThrownException(ValueExceptionEventArgs);
				// A handler can swallow the error, either by setting Handled or by clearing
				// Exception, or it can replace the error; the original exception is rethrown with
				// a bare throw so its stack trace is kept.
				if(ValueExceptionEventArgs.Handled) return;
				if(ValueExceptionEventArgs.Exception==null) return;
				if(ValueExceptionEventArgs.Exception==exception) throw;
				throw ValueExceptionEventArgs.Exception;
			}

			// Repeated checks with the same value raise nothing; for example, focus leaving after
			// no edit does not fire ValueChanged.
			if(object.Equals(fOldValue, value)) return;
			fOldValue=value;
			ValueChangedEventArgs args=new ValueChangedEventArgs();
			args.WasChangedByUserAction=true;
			OnValueChanged(args);
		}

		protected virtual void OnValueChangeThrownException(ValueExceptionEventArgs args)
		{
			args.RoutedEvent=ValueChangeThrownExceptionEvent;
			RaiseEvent(args);
		}

		/// <summary>
		/// Both events use Direct routing, so only handlers attached to this control receive them.
		/// </summary>
		static public readonly RoutedEvent ValueChangedEvent=EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Direct, typeof(EventHandler<ValueChangedEventArgs>), typeof(ValueControl));
		static public readonly RoutedEvent ValueChangeThrownExceptionEvent=EventManager.RegisterRoutedEvent("ValueChangeThrownException", RoutingStrategy.Direct, typeof(EventHandler<ValueExceptionEventArgs>), typeof(ValueControl));

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			p_CheckValueChanged();
		}

		protected virtual void OnValueChanged(ValueChangedEventArgs args)
		{
			args.RoutedEvent=ValueChangedEvent;
			RaiseEvent(args);
		}

		public event EventHandler<ValueChangedEventArgs> ValueChanged
		{ 
			add
			{
				this.AddHandler(ValueChangedEvent, value); 
			} 
			remove
			{
				this.RemoveHandler(ValueChangedEvent, value); 
			}
		}

		public event EventHandler<ValueExceptionEventArgs> ValueChangeThrownException
		{ 
			add
			{
				this.AddHandler(ValueChangeThrownExceptionEvent, value); 
			} 
			remove
			{
				this.RemoveHandler(ValueChangeThrownExceptionEvent, value); 
			}
		}

		public Object Value
		{
			get
			{
				return fInnerValueControl==null ? null : fInnerValueControl.Value;
			}

			set
			{
				if(fMustRecreate)
				{
					// DataBind priority is lower than the Normal priority used for the rebuild, so
					// the value is applied after the new editor exists.
					Dispatcher.BeginInvoke(new Action<object>(p_SetValue), System.Windows.Threading.DispatcherPriority.DataBind, value);
				}
				else
					p_SetValue(value);
			}
		}

		private void p_SetValue(Object value)
		{
			IValueControl innerValueControl=fInnerValueControl;
			if(innerValueControl==null) return;
			innerValueControl.Value=value;
			// Reading Value back records what the editor actually holds, so a later focus loss
			// does not report this programmatic set as a user change.
			fOldValue=Value;
			ValueChangedEventArgs args=new ValueChangedEventArgs();
			// Unlike the user-change path, WasChangedByUserAction is left at its default here.
			OnValueChanged(args);
		}

		public void Clear()
		{
			// A pending rebuild defers Clear at DataBind priority, so it runs after the new editor
			// is in place.
			if(fMustRecreate) Dispatcher.BeginInvoke(new Action(Clear), System.Windows.Threading.DispatcherPriority.DataBind, new Object[] {});
			else
			if(fInnerValueControl!=null) fInnerValueControl.Clear();
		}

		public bool IsReadOnly
		{
			get
			{
				return fIsReadOnly;
			}

			set
			{
				// Keeping the flag lets p_DoRecreate apply it to editors built later.
				fIsReadOnly=value;
				if(fInnerValueControl!=null) fInnerValueControl.IsReadOnly=value;
			}
		}

		private bool fIsReadOnly;

		public ValueControl()
		{
		}

	}//class
}//ns
