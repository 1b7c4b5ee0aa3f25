/*
 * Finds Xamarin.Forms visual elements inside a page or view, by name or by type. AllChildren walks
 * the visual tree through reflection. For each element it follows the Children collection or,
 * failing that, Content. Optionally it keeps only elements that the parent object also holds in a
 * field whose name contains a given text. FindElementByType runs that walk with the text
 * "ScrollView" and picks the first element of an exact type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reflection;
using System.Collections;

namespace VTA
{
    public class CHelperFuncs
    {

        /// <summary>
        /// Find all VisualElements of type T from a given parent element
        /// </summary>
        /// <typeparam name="T">Type of the items to find</typeparam>
        /// <param name="parentElement">Parent element whose fields are scanned</param>
        /// <param name="whereSearch">Element whose children are searched</param>
        /// <param name="containsStringName">String of Names to search</param>
        /// <param name="result">List of found elements</param>
        public List<T> AllChildren<T>(VisualElement parentElement, VisualElement whereSearch, string containsStringName = null, List<T> result = null)
        {
            // The same list is passed down through every recursive call, so every level appends to
            // one result.
            result = result ?? new List<T>();
            try
            {
                var resultProperties = whereSearch.GetType().GetRuntimeProperties();
                var contentProperty = resultProperties.FirstOrDefault(w => w.Name == "Content");
                var childrenProperty = resultProperties.FirstOrDefault(w => w.Name == "Children");

                // Elements that have neither property, such as plain controls, end the descent
                // here.
                if (childrenProperty == null)
                {
                    if (contentProperty != null)
                    {
                        var children = contentProperty.GetValue(whereSearch) as VisualElement;
                        if (children != null) AllChildren(parentElement, children, containsStringName, result);
                    }
                    return result;
                }

                var enumerable = childrenProperty.GetValue(whereSearch) as IEnumerable;
                // If Children is null the loop throws, and the catch then returns whatever was
                // found so far.
                foreach (var resultChild in enumerable)
                {
                    if (resultChild is VisualElement)
                    {
                        // Descendants are added before the child itself, so for a Grid inside a
                        // StackLayout the Grid's contents come before the Grid in the list.
                        AllChildren(parentElement, (resultChild as VisualElement), containsStringName, result);
                    }

                    if (resultChild is T)
                    {
                        if (!String.IsNullOrEmpty(containsStringName))
                        {
                            bool bFound = false;
                            // Field names are matched case-insensitively, and the child is kept
                            // only if one such field holds that very instance. With "ScrollView",
                            // a field named m_ScrollViewMain that points to the child qualifies.
                            var temp = parentElement.GetType().GetRuntimeFields().Where(w => w.Name.ToLower().Contains(containsStringName.ToLower())).ToList();

                            foreach (var field in temp) // this returns the background field name in code
                            {
                                object s = (field.GetValue(parentElement) as object);
                                if (s is T) // an item found of type T
                                {
                                    if (s == resultChild) // parent has the item
                                    {
                                        bFound = true;
                                        break;
                                    }
                                }
                            }
                            if (!bFound) continue;
                        }
                        var result2 = (T)resultChild;
                        result.Add(result2);
                    }
                }
                return result;
            }
            catch
            {
                // Reflection or cast failures are swallowed here without calling App.HandleError,
                // and the partial list is returned.
                return result;
            }

        }
        public View FindElementByName(View parent, string sName, string sBaseUri = null)
        {
            try
            {
                return parent.FindByName<View>(sName);
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
            return null;
        }

        public VisualElement FindElementByType(View parent, Type aType)
        {
            try
            {
                // A null parent or a null type returns null without reporting an error.
                if (parent != null && aType != null)
                {
                    VisualElement aResult = null;
                    // Only elements referenced by a field of the parent whose name contains
                    // "ScrollView" are candidates.
                    List<VisualElement> aChildren = AllChildren<VisualElement>(parent, parent, "ScrollView");
                    if (aChildren != null)
                    {
                        for (int i = 0; i < aChildren.Count; ++i)
                        {
                            // The type comparison is exact, so an instance of a subclass of aType
                            // does not match.
                            if (aChildren[i].GetType() == aType)
                            {
                                aResult = aChildren[i];
                                break;
                            }
                        }
                        aChildren.Clear();
                        aChildren = null;
                    }
                    return aResult;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return null;
        }

    }
}
