/*
 * Marker attribute. Tester.RunAllTests runs as tests only the methods that carry it.
 */
using System;

namespace CefSharpScraper.Tests
{
    public class TestMethodAttribute : Attribute
    {

    }
}
