/*
 * Carries the validation issues in a list, and the fallback message becomes the exception's
 * Message.
 */
using System;
using System.Collections.Generic;

namespace VelviNex.Shared.Validation;

public sealed class RouteValidationException : InvalidOperationException
{
    public IReadOnlyList<ValidationIssue> Issues { get; }
    public RouteValidationException(IReadOnlyList<ValidationIssue> issues, string fallbackMessage)
        : base(fallbackMessage)
    {
        Issues = issues;
    }
}
