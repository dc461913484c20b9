/*
 * Walks a WPF element tree depth-first and climbs its parent chain. The untyped walk follows
 * ContentControl content, Decorator children and Panel children. The typed walk filters the
 * untyped one, so both share its stopping rules. GetParentOfType follows Parent links upward until
 * it meets an instance of the requested type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace Jalmevia.WpfControls.Extensions.ElementExtensions
{
	public static class JalmeviaElementExtensions
	{
		public static IEnumerable<UIElement> EnumerateElementsRecursive(this UIElement element)
		{
			if(element==null) yield break;
			// The element itself is yielded before its descendants, so the root always comes
			// first; a null start yields nothing.
			yield return element;

			ContentControl ContentControl=element as ContentControl;
			if(ContentControl!=null)
			{
				// Content that is not a UIElement, such as a plain string, ends this branch after
				// the control itself; an element of any other type yields only itself.
				UIElement ContentControlContent=ContentControl.Content as UIElement;
				foreach(UIElement UIElement in EnumerateElementsRecursive(ContentControlContent)) yield return UIElement;
				yield break;
			}

			Decorator Decorator=element as Decorator;
			if(Decorator!=null)
			{
				UIElement DecoratorChild=Decorator.Child;
				foreach(UIElement UIElement in EnumerateElementsRecursive(DecoratorChild)) yield return UIElement;
				yield break;
			}

			Panel Panel=element as Panel;
			if(Panel!=null)
			{
				foreach(object ChildAsObject in Panel.Children)
				{
					UIElement ChildAsUIElement=ChildAsObject as UIElement;
					foreach(UIElement UIElement in EnumerateElementsRecursive(ChildAsUIElement)) yield return UIElement;
				}
				yield break;
			}
		}

		public static IEnumerable<T> EnumerateElementsRecursive<T>(this UIElement baseElement) where T:UIElement
		{
			foreach(UIElement element in EnumerateElementsRecursive(baseElement))
			{
				T CastedElement=element as T;
				if(CastedElement==null) continue;
				yield return CastedElement;
			}
		}

		public static T GetParentOfType<T>(this FrameworkElement element) where T:class
		{
			while(element!=null)
			{
				DependencyObject parent=element.Parent;
				// Reaching a null Parent returns null; a parent that is neither T nor a
				// FrameworkElement also ends the loop and returns null.
				if(parent==null) return null;

				T parentAsT=parent as T;
				if(parentAsT!=null) return parentAsT;

				element=parent as FrameworkElement;
			}

			return null;
		}

	}//class
}//ns
