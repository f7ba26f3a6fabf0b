/*
 * Immutable value record holding a target time with its remaining and elapsed spans, compared by
 * value.
 */
using System;

namespace Until.Models;

public readonly record struct Moment(
    DateTime Target,
    bool IsToday,
    bool Past,
    TimeSpan Remaining,
    TimeSpan Elapsed,
    double Progress,
    int? Turns 
);
