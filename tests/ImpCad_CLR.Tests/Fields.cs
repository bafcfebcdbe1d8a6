/*
 * Compares two element objects recursively and fails with a dotted path such as
 * .m_pText[0].m_Font.m_szFontName that names the first field that differs. The assembly attribute
 * runs tests one at a time because they share the bridge's static receiver, token queue and
 * reference-block list.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImpCad_CLR.Tests;

/// <summary>
/// Compares two engine elements field by field, nested elements and arrays included.
/// </summary>
internal static class Fields
{
    public static void AssertSame(object expected, object actual, string path = "")
    {
        // Nulls, strings, primitives and enums end the recursion through Equals, so a null on only
        // one side fails here rather than throwing further down.
        if (expected == null || actual == null || expected is string || expected.GetType().IsPrimitive || expected.GetType().IsEnum)
        {
            Assert.True(Equals(expected, actual), $"{path}: expected {expected}, got {actual}");
        }
        else if (expected is Array items)
        {
            Assert.Equal(items.Length, ((Array)actual).Length);
            for (int i = 0; i < items.Length; i++)
            {
                AssertSame(items.GetValue(i), ((Array)actual).GetValue(i), $"{path}[{i}]");
            }
        }
        else
        {
            foreach (var field in expected.GetType().GetFields())
            {
                AssertSame(field.GetValue(expected), field.GetValue(actual), $"{path}.{field.Name}");
            }
        }
    }
}
