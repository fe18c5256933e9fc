/*
 * Declares an internal, sealed attribute type with no members of its own.
 */
using System;

namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : Attribute;
