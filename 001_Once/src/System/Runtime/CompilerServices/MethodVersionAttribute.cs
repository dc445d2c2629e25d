/*
 * declares an internal attribute that can be applied to methods, more than once each, taking a
 * version number and a data string.
 */
using System;
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
internal sealed class MethodVersionAttribute(int version, string data) : Attribute
{
}
