/*
 * Applies one transform at a time to a fixed document and compares the result, serialized without
 * formatting, against the expected children of configuration.
 */
using System;
using System.Xml.Linq;
using Privobex.ProGet.ProGetDeploy.Remote;
using Xunit;

namespace Privobex.ProGet.ProGetDeploy.Tests
{
    public class XmlTransformTests
    {
        /// <summary>
        /// Without a locator, Remove takes only the first a, while RemoveAll takes both. Match(k)
        /// selects the a whose k is 2, and SetAttributes(x) copies x but not n. An XPath locator
        /// selects by path even though the transform element is named c.
        /// </summary>
        [Theory]
        [InlineData("<a k='9' xdt:Transform='Replace' />", "<a k=\"9\" /><a k=\"2\" /><b />")]
        [InlineData("<c xdt:Transform='Insert' />", "<a k=\"1\" x=\"y\" /><a k=\"2\" /><b /><c />")]
        [InlineData("<c xdt:Transform='InsertBefore(/configuration/b)' />", "<a k=\"1\" x=\"y\" /><a k=\"2\" /><c /><b />")]
        [InlineData("<c xdt:Transform='InsertAfter(/configuration/a)' />", "<a k=\"1\" x=\"y\" /><c /><a k=\"2\" /><b />")]
        [InlineData("<a xdt:Transform='Remove' />", "<a k=\"2\" /><b />")]
        [InlineData("<a xdt:Transform='RemoveAll' />", "<b />")]
        [InlineData("<a xdt:Transform='RemoveAttributes(x)' />", "<a k=\"1\" /><a k=\"2\" /><b />")]
        [InlineData("<a k='2' x='z' n='no' xdt:Transform='SetAttributes(x)' xdt:Locator='Match(k)' />", "<a k=\"1\" x=\"y\" /><a k=\"2\" x=\"z\" /><b />")]
        [InlineData("<a xdt:Transform='Remove' xdt:Locator=\"Condition(@k='2')\" />", "<a k=\"1\" x=\"y\" /><b />")]
        [InlineData("<c xdt:Transform='RemoveAll' xdt:Locator='XPath(/configuration/*[@k])' />", "<b />")]
        public void AppliesTransformToLocatedElements(string transform, string expected)
        {
            Assert.Equal("<configuration>" + expected + "</configuration>", Apply(transform).Root.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// An unknown locator and an InsertBefore with no path must throw ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("<a xdt:Transform='Remove' xdt:Locator='Unknown(k)' />")]
        [InlineData("<c xdt:Transform='InsertBefore' />")]
        public void RejectsUnknownLocatorAndInsertBeforeWithoutPath(string transform)
        {
            Assert.Throws<ArgumentException>(() => Apply(transform));
        }

        private static XDocument Apply(string transform)
        {
            var document = XDocument.Parse("<configuration><a k='1' x='y' /><a k='2' /><b /></configuration>");
            // The wrapper declares the xdt namespace, so each test case can use the prefix without
            // declaring it.
            XmlTransform.Apply(document, XDocument.Parse("<configuration xmlns:xdt='http://schemas.microsoft.com/XML-Document-Transform'>" + transform + "</configuration>"));
            return document;
        }
    }
}
