/*
 * Applies XDT-style transforms to a base XML document, editing it in place. Apply scans the
 * transform document for elements carrying xdt:Transform and parses that value into a transform
 * name and an optional parenthesised argument. For most transforms it finds targets through
 * ApplyLocator, which runs an XPath built by GetElementLocatorPath from the transform element's
 * own position and any xdt:Locator on it or its ancestors. InsertBefore and InsertAfter instead
 * take a direct XPath argument. Content added to the base document goes through CopyElement, so
 * the transform document is never changed and the output carries no xdt attributes. Transforms run
 * in transform-document order, so earlier edits change what later paths find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    /// <summary>
    /// Defines difference between a base XmlDocument and an XML transform file.
    /// http://msdn.microsoft.com/en-us/library/dd465326.aspx
    /// </summary>
    public static class XmlTransform
    {
        /// <summary>
        /// Attributes in this namespace are directives; they drive lookups and are stripped from
        /// every copied element.
        /// </summary>
        static readonly XNamespace XDT = XNamespace.Get("http://schemas.microsoft.com/XML-Document-Transform");
        static readonly XName Transform = XDT + "Transform";
        static readonly XName Locator = XDT + "Locator";
        /// <summary>
        /// Group 1 is the leading name up to whitespace or '('; the optional group 2 is everything
        /// inside the parentheses, greedily up to the last ')'. For example, "SetAttributes(name,
        /// value)" gives "SetAttributes" and "name, value". Singleline lets an argument span lines.
        /// </summary>
        static readonly Regex LocatorRegex = new Regex(@"^\s*(?<1>[^(\s]+)(\s*\((?<2>.*)\)\s*)?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline);

        enum LocatorType
        {
            Condition,
            Match,
            XPath,
        }

        /// <summary>
        /// Currently supported Transforms.
        /// See http://msdn.microsoft.com/en-us/library/dd465326.aspx
        /// </summary>
        enum XmlTransformType
        {
            Replace,
            Insert,
            InsertBefore,
            InsertAfter,
            Remove,
            RemoveAll,
            RemoveAttributes,
            SetAttributes
        }

        /// <summary>
        /// Applies an XML transform
        /// </summary>
        /// <param name="baseDocument">Document to be transformed</param>
        /// <param name="transformDocument">Transform document</param>
        public static void Apply(XDocument baseDocument, XDocument transformDocument)
        {
            // The query walks only the transform document, which the loop never modifies, so the
            // lazy enumeration is not disturbed by edits to the base document.
            var specifiedTransforms =
                from e in transformDocument.Descendants()
                from a in e.Attributes(Transform)
                select a.Parent;

            foreach (XElement element in specifiedTransforms)
            {
                var transformMatch = LocatorRegex.Match((string)element.Attribute(Transform));
                // The name is matched ignoring case, so "insertafter" is accepted; a name outside
                // XmlTransformType makes Enum.Parse throw.
                var transformType = (XmlTransformType)Enum.Parse(typeof(XmlTransformType), transformMatch.Groups[1].Value, true);
                switch (transformType)
                {
                    case XmlTransformType.InsertBefore:
                    case XmlTransformType.InsertAfter:
                        // The argument is an XPath evaluated against the base document, not a path
                        // relative to the transform element.
                        string path = transformMatch.Groups[2].Value;
                        if (string.IsNullOrEmpty(path))
                            throw new ArgumentException();

                        // Only the first matching element is used; if nothing matches, the insert
                        // is silently skipped.
                        var otherElement = baseDocument.XPathSelectElement(path);
                        if (otherElement != null)
                        {
                            if (transformType == XmlTransformType.InsertBefore)
                            {
                                otherElement.AddBeforeSelf(CopyElement(element));
                            }
                            else
                            {
                                otherElement.AddAfterSelf(CopyElement(element));
                            }
                        }
                        break;

                    default:
                        List<string> attributeList = null;
                        if (transformType == XmlTransformType.RemoveAttributes || transformType == XmlTransformType.SetAttributes)
                        {
                            // The argument is split on commas and trimmed, so "a, b" becomes ["a",
                            // "b"].
                            attributeList = (transformMatch.Groups[2].Value ?? string.Empty).Split(',').Select(s => s.Trim()).ToList();
                        }

                        // Insert locates the parent, because the new element does not yet exist in
                        // the base document; the copy is then appended as the last child of the
                        // first match.
                        var elements = ApplyLocator(baseDocument, transformType == XmlTransformType.Insert ? element.Parent : element);
                        // When the locator finds nothing, the transform is skipped without error.
                        if (elements.Any())
                        {
                            // Replace, Insert and Remove act only on the first match, while
                            // RemoveAll, RemoveAttributes and SetAttributes act on every match.
                            switch (transformType)
                            {
                                case XmlTransformType.Replace:
                                    elements.First().ReplaceWith(CopyElement(element));
                                    break;
                                case XmlTransformType.Insert:
                                    elements.First().Add(CopyElement(element));
                                    break;
                                case XmlTransformType.Remove:
                                    elements.First().Remove();
                                    break;
                                case XmlTransformType.RemoveAll:
                                    foreach (var e in elements)
                                        e.Remove();
                                    break;
                                case XmlTransformType.RemoveAttributes:
                                    foreach (var e in elements)
                                    {
                                        foreach (string attName in attributeList)
                                        {
                                            var attribute = e.Attribute(attName);
                                            if (attribute != null)
                                                attribute.Remove();
                                        }
                                    }
                                    break;
                                case XmlTransformType.SetAttributes:
                                    foreach (var e in elements)
                                    {
                                        foreach (string attName in attributeList)
                                        {
                                            // Values come from the transform element itself; a
                                            // listed name it lacks is skipped, leaving the base
                                            // attribute unchanged.
                                            var attValue = (string)element.Attribute(attName);
                                            if (attValue != null)
                                                e.SetAttributeValue(attName, attValue);
                                        }
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the locator component of an xdt:Transform element, returning a list
        /// of elements in a base document.
        /// </summary>
        /// <param name="baseDocument">Document to search</param>
        /// <param name="transformElement">xdt:Transform element</param>
        /// <returns>
        /// Elements from the base document which match the locator.
        /// </returns>
        private static List<XElement> ApplyLocator(XDocument baseDocument, XElement transformElement)
        {
            // ToList materialises the matches before any removal, so removing elements cannot
            // disturb the XPath enumeration, and Any followed by First does not re-run the query.
            var path = GetElementLocatorPath(transformElement);
            return baseDocument.XPathSelectElements(path).ToList();
        }

        /// <summary>
        /// Copies an element and removes all xdt namespace attributes.
        /// </summary>
        /// <param name="element">Element to copy.</param>
        /// <returns>Cleaned copy of the element.</returns>
        private static XElement CopyElement(XElement element)
        {
            // The XElement copy constructor deep-copies the subtree, so stripping attributes below
            // leaves the transform element intact.
            var newElement = new XElement(element);
            // The attributes are collected into a list first because removing them while
            // enumerating the live attribute sequences would change those sequences mid-iteration.
            var attributes = (from n in newElement.Attributes().Concat(newElement.Descendants().Attributes())
                              where n.Name.Namespace == XDT
                              select n).ToList();

            foreach (var attribute in attributes)
            {
                attribute.Remove();
            }

            return newElement;
        }

        /// <summary>
        /// Gets the locator XPath for the specified element.
        /// </summary>
        /// <param name="element">Element whose locator path will be calculated</param>
        /// <returns>XPath to the element from the root element.</returns>
        private static string GetElementLocatorPath(XElement element)
        {
            // An empty selector means this level is matched by element name alone.
            var selector = string.Empty;
            var locatorAttribute = (string)element.Attribute(Locator);
            if (!string.IsNullOrEmpty(locatorAttribute))
            {
                var locatorMatch = LocatorRegex.Match(locatorAttribute);
                string locatorType = locatorMatch.Groups[1].Value;
                if (string.Equals(locatorType, "Condition", StringComparison.OrdinalIgnoreCase))
                {
                    // The argument becomes a predicate verbatim: Condition(@key='x') yields
                    // [@key='x'].
                    selector = "[" + locatorMatch.Groups[2].Value + "]";
                }
                else if (string.Equals(locatorType, "Match", StringComparison.OrdinalIgnoreCase))
                {
                    // Each listed name is joined with the same-named attribute on this element and
                    // combined with "and". For example, Match(key) on add key="a" yields
                    // [@key='a']. Listed names the element lacks drop out of the join. A value
                    // containing an apostrophe is wrapped in double quotes instead.
                    selector = "[" + string.Join(" and ", locatorMatch.Groups[2].Value.Split(',')
                        .Select(s => s.Trim())
                        .Join(element.Attributes(), s => s, a => a.Name.ToString(), (s, a) => a)
                        .Select(a => string.Format(a.Value.Contains("'") ? "@{0}=\"{1}\"" : "@{0}='{1}'", a.Name, a.Value))
                        .ToArray())
                        + "]";
                }
                else if (string.Equals(locatorType, "XPath", StringComparison.OrdinalIgnoreCase))
                {
                    // An XPath locator replaces the whole path, so ancestors' locators are ignored
                    // and the argument must address the element from the document root.
                    return locatorMatch.Groups[2].Value;
                }
                else
                {
                    // Any other locator name is rejected.
                    throw new ArgumentException();
                }
            }

            // Recursion builds the path from the root down, with each ancestor adding its name and
            // selector. For example, configuration > appSettings > add with Match(key) and key="a"
            // gives /configuration/appSettings/add[@key='a'].
            var parentPath = element.Parent != null ? GetElementLocatorPath(element.Parent) : string.Empty;
            return parentPath + '/' + element.Name + selector;
        }
    }
}
