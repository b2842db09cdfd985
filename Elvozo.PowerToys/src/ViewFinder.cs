/*
 * Finds WPF elements by type or by name. The search climbs the logical parent chain to a root and
 * then walks down through Content, Child, Panel children and applied control templates.
 * FindHostedElement picks the root by design mode: the element below a View or ModernView in the
 * designer, and the nearest UserControl, Window or Page at run time. If a UserControl root holds
 * no match, it searches the Window or Page above. FindNamedElement tries FindName, then matching
 * parents, then a depth-limited name search from the highest parent reached.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Elvozo.Controls;

internal class ViewFinder
{
    /// <summary>
    /// Any exception during the search makes the result null.
    /// </summary>
    public static T FindHostedElement<T>(FrameworkElement owner) where T : DependencyObject
    {
        FrameworkElement parentElement;
        T foundElement;

        foundElement = null;

        try
        {
            if (DesignerProperties.GetIsInDesignMode(owner))
            {
                parentElement = FindDesignRootElement(owner);
            }
            else
            {
                parentElement = FindTopLevelContentRoot(owner);
            }
            
            if (parentElement != null)
                foundElement = FindDesignTimeUnedrlyingElementInTree<T>(parentElement);
            
            // A second pass widens the search from a UserControl root to its Window or Page.
            if (foundElement == null && parentElement is UserControl)
            {
                parentElement = FindWindowOrPage(parentElement);

                if (parentElement != null)
                    foundElement = FindDesignTimeUnedrlyingElementInTree<T>(parentElement);
            }
        }
        catch
        {
            foundElement = null;
        }

        return foundElement;
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order. A BaseControllerControl
    /// stops the search, and its subtree is not searched. The type test runs first. ContentControl
    /// is tested before Control, so a templated ContentControl is searched through its Content, not
    /// its template.
    /// </summary>
    private static T FindDesignTimeUnedrlyingElementInTree<T>(object parent) where T : DependencyObject
    {
        if (parent == null)
            return null;

        if (parent is BaseControllerControl)
            return null;


        T foundElement;

        foundElement = null;

        if (parent is T)
        {
            foundElement = parent as T;
        }
        else if (parent is ContentControl)
        {
            foundElement = FindDesignTimeUnedrlyingElementInTree<T>(((ContentControl)parent).Content);
        }
        else if (parent is Decorator)
        {
            foundElement = FindDesignTimeUnedrlyingElementInTree<T>(((Decorator)parent).Child);
        }
        else if (parent is Page)
        {
            foundElement = FindDesignTimeUnedrlyingElementInTree<T>(((Page)parent).Content);
        }
        else if (parent is Panel)
        {
            foreach (object element in (parent as Panel).Children)
            {
                foundElement = FindDesignTimeUnedrlyingElementInTree<T>(element);
                if (foundElement != null)
                    break;
            }
        }
        else if (typeof(T) == typeof(Viewport3D) && parent is FrameworkElement parentElement && DxViewportHelper.IsDxViewport(parentElement))
        {
            foundElement = DxViewportHelper.FindViewport3D(parent as UIElement) as T;
        }
        else if (parent is System.Windows.Controls.Control)
        {
            var parentControl = parent as System.Windows.Controls.Control;

            // Without a template the control's visual children are not searched.
            if (parentControl.Template != null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(parentControl);

                for (int i = 0; i < childrenCount; i++)
                {
                    var childDependencyObject = System.Windows.Media.VisualTreeHelper.GetChild(parentControl, i);
                    
                    if (childDependencyObject == null)
                        continue;

                    foundElement = FindDesignTimeUnedrlyingElementInTree<T>(childDependencyObject);

                    if (foundElement != null)
                        break;
                }
            }
        }

        return foundElement;
    }

    // Moves up in the logical tree until the element has no parent or until the parent is a View or ModernView.
    internal static FrameworkElement FindDesignRootElement(FrameworkElement fe)
    {
        FrameworkElement parentFrameworkElement = fe;

        string parentElementTypeName = null;

        // Returns the child of a View or ModernView, not the View itself, or the topmost
        // FrameworkElement when no such parent exists. The match is on the type name only.
        while (parentFrameworkElement != null && parentFrameworkElement.Parent != null)
        {
            parentElementTypeName = parentFrameworkElement.Parent.GetType().Name;

            if (parentElementTypeName == "View" || parentElementTypeName == "ModernView")
                break;

            parentFrameworkElement = parentFrameworkElement.Parent as FrameworkElement;
        }

        return parentFrameworkElement;
    }

    // This will move up while we find UserControl, Window or Page
    internal static FrameworkElement FindNearestRootContainer(FrameworkElement fe)
    {
        // Returns fe itself when it is already a UserControl, Window or Page, and null when no
        // such ancestor exists.
        FrameworkElement parentFrameworkElement = fe;

        while (parentFrameworkElement != null && !(parentFrameworkElement is UserControl) && !(parentFrameworkElement is Window) && !(parentFrameworkElement is Page))
        {
            parentFrameworkElement = parentFrameworkElement.Parent as FrameworkElement;
        }

        return parentFrameworkElement;
    }

    // Moves up from the parent until a UserControl, Window or Page is found or until there is no further FrameworkElement parent
    internal static FrameworkElement FindTopLevelContentRoot(FrameworkElement fe)
    {
        // The search starts at the parent, so fe itself is never returned, and an element without
        // a FrameworkElement parent gives null.
        if (fe == null)
            return null;

        var parentFrameworkElement = fe.Parent as FrameworkElement;

        if (parentFrameworkElement == null)
            return null;

        while (parentFrameworkElement != null)
        {
            var newParent = parentFrameworkElement.Parent as FrameworkElement;
            // The topmost element is returned even when it is not a UserControl, Window or Page.
            // For example, a Button in a Grid in a Window gives the Window.
            if (newParent == null)
                break;

            if (parentFrameworkElement is UserControl || parentFrameworkElement is Window || parentFrameworkElement is Page)
            {
                break;
            }
            else
            {
                parentFrameworkElement = newParent;
            }
        }

        return parentFrameworkElement;
    }

    // This will move up while we find Window or Page
    internal static FrameworkElement FindWindowOrPage(FrameworkElement fe)
    {
        // Includes fe itself; null when no Window or Page is an ancestor.
        FrameworkElement parentFrameworkElement = fe;

        while (parentFrameworkElement != null && !(parentFrameworkElement is Window) && !(parentFrameworkElement is Page))
        {
            parentFrameworkElement = parentFrameworkElement.Parent as FrameworkElement;
        }

        return parentFrameworkElement;
    }

    /// <summary>
    /// FindAncestorOfType will find the first parent element of specified type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="fe"></param>
    /// <returns></returns>
    internal static T FindAncestorOfType<T>(FrameworkElement fe) where T : FrameworkElement
    {
        // Includes fe itself, so an fe of type T is returned unchanged.
        FrameworkElement parentFrameworkElement = fe;

        while (parentFrameworkElement != null && !(parentFrameworkElement is T))
        {
            parentFrameworkElement = parentFrameworkElement.Parent as FrameworkElement;
        }

        return parentFrameworkElement as T;
    }

    /// <summary>
    /// FindNamedElement will return the FrameworkElement with the specified name. If it is not found in the visual tree, then maxParentToCheck is used to find a parent that has this element in it's visual tree.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="fe"></param>
    /// <param name="name"></param>
    /// <param name="maxParentToCheck"></param>
    /// <returns></returns>
    public static T FindNamedElement<T>(FrameworkElement fe, string name, int maxParentToCheck, int maxRecoursion) where T : FrameworkElement
    {
        // In design mode FindName is skipped, and the search relies on the parent walk and the
        // tree search.
        bool isInDesignMode = DesignerProperties.GetIsInDesignMode(fe);

        if (!isInDesignMode)
        {
            // First use FindName
            var element = fe.FindName(name) as T;
            if (element != null)
                return element;
        }

        // Else move up in the parents and check that parent name is the same and also the type
        FrameworkElement parentFE = fe;
        // Climbs at most maxParentToCheck levels and returns the first parent with a matching name
        // and type.
        for (int t = 0; t < maxParentToCheck; t++)
        {
            var feParent = parentFE.Parent as FrameworkElement;
            if (feParent == null)
                break;

            parentFE = feParent;

            if (parentFE is T && parentFE.Name == name)
                return parentFE as T;
        }

        // Reached with parentFE equal to fe only when fe has no FrameworkElement parent.
        if (parentFE == null || parentFE == fe)
            return null;
        

        T result;

        // In design mode, FindName is not used (so that next code needs to run)
        if (!isInDesignMode)
            result = parentFE.FindName(name) as T;
        else
            result = null;

        // While not found, search the tree of the found parent recursively
        if (result == null)
        {
            // Searches down from the highest parent reached, with maxRecoursion as the depth. For
            // example, with maxParentToCheck 2, fe goes to Grid, then to UserControl, and the
            // search starts from the UserControl.
            result = FindNamedElement<T>(parentFE, name, maxRecoursion);
        }

        return result;
    }

    /// <summary>
    /// Find element with specified name in logical tree
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="e"></param>
    /// <param name="name"></param>
    /// <param name="maxDepth"></param>
    /// <returns></returns>
    public static T FindNamedElement<T>(FrameworkElement e, string name, int maxDepth) where T : DependencyObject
    {
        // maxDepth counts levels below e: 0 checks only e, and 1 adds its direct children.
        // Children that are not FrameworkElements arrive as null and give null. Unlike the type
        // search, there are no BaseControllerControl or DX viewport cases.
        T result = null;

        if (e == null)
            return null;

        if (e is T && e.Name == name)
        {
            result = e as T;
        }
        else if (maxDepth > 0)
        {
            if (e is ContentControl)
            {
                result = FindNamedElement<T>(((ContentControl)e).Content as FrameworkElement, name, maxDepth - 1);
            }
            else if (e is Decorator)
            {
                result = FindNamedElement<T>(((Decorator)e).Child as FrameworkElement, name, maxDepth - 1);
            }
            else if (e is Page)
            {
                result = FindNamedElement<T>(((Page)e).Content as FrameworkElement, name, maxDepth - 1);
            }
            else if (e is Panel)
            {
                foreach (UIElement element in (e as Panel).Children)
                {
                    result = FindNamedElement<T>(element as FrameworkElement, name, maxDepth - 1);
                    if (result != null)
                        break;
                }
            }
            else if (e is System.Windows.Controls.Control)
            {
                var parentControl = e as System.Windows.Controls.Control;

                if (parentControl.Template != null)
                {
                    int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parentControl);
                    for (int i = 0; i < childrenCount; i++)
                    {
                        var childDependencyObject = System.Windows.Media.VisualTreeHelper.GetChild(parentControl, i);
                        // Visual children that are not FrameworkElements are skipped.
                        var childElement = childDependencyObject as FrameworkElement;

                        if (childElement == null)
                            continue;

                        result = FindNamedElement<T>(childElement, name, maxDepth - 1);

                        if (result != null)
                            break;
                    }
                }
            }
        }

        return result;
    }
}
