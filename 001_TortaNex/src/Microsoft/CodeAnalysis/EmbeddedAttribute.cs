/*
 * Marker attribute, applied to itself and to both nullable-annotation attributes here.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.CodeAnalysis;

namespace Microsoft.CodeAnalysis
{
    [Embedded]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
