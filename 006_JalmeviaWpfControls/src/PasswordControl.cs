/*
 * Provides a password editor made of two stacked PasswordBox fields, an entry and a confirmation.
 * It exposes three Value properties: a string one that checks that both fields match, and two
 * explicit interface ones that wrap it in a PasswordString. Read-only is mapped onto IsEnabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalmevia.WpfControls
{
	public class PasswordControl: UserControl, IValueControl, Jalmevia.DataTypes.IValueContainer<Jalmevia.DataTypes.PasswordString>, Jalmevia.DataTypes.IValueContainer
	{
		private PasswordBox fPassword1;
		private PasswordBox fPassword2;

		public PasswordControl()
		{
			fPassword1=new PasswordBox();
			fPassword2=new PasswordBox();
			StackPanel stack=new StackPanel();
			stack.Children.Add(fPassword1);
			stack.Children.Add(fPassword2);
			Content=stack;
		}

		public void Clear()
		{
			fPassword1.Clear();
			fPassword2.Clear();
		}

		public bool IsReadOnly
		{
			get
			{
				return !IsEnabled;
			}
			set
			{
				IsEnabled=!value;
			}
		}

		public string Value
		{
			get
			{
				string result=fPassword1.Password;
				// A mismatch throws on every read, including reads through both interface
				// properties; when both fields are empty, the result becomes null.
				if(result!=fPassword2.Password) throw new ApplicationException("Password and confirmation must match!");
				if(result=="") return null;
				return result;
			}
			set
			{
				// Both boxes receive the same text, so a value set in code reads back without a
				// mismatch.
				fPassword1.Password=value;
				fPassword2.Password=value;
			}
		}

		Jalmevia.DataTypes.PasswordString Jalmevia.DataTypes.IValueContainer<Jalmevia.DataTypes.PasswordString>.Value
		{
			get
			{
				return new Jalmevia.DataTypes.PasswordString(Value);
			}
			set
			{
				Value=value.ToString();
			}
		}

		object Jalmevia.DataTypes.IValueContainer.Value
		{
			get
			{
				return new Jalmevia.DataTypes.PasswordString(Value);
			}
			set
			{
				// Anything that is not a PasswordString fails this cast with an exception.
				Jalmevia.DataTypes.PasswordString passwordString=(Jalmevia.DataTypes.PasswordString)value;
				Value=passwordString.ToString();
			}
		}
	}//class
}//ns
