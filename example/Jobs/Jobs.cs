// The player's actions for each job, played through the game's entry points. Each job is a static
// class named ...Job with a Name and a Play method that yields what came back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class Jobs
{
    public static readonly Dictionary<string, Func<IEnumerable<string>>> All = typeof(Jobs).Assembly.GetTypes()
        .Where(type => type.Name.EndsWith("Job", StringComparison.Ordinal) && type.GetField("Name") != null)
        .ToDictionary(type => (string)type.GetField("Name").GetValue(null),
            type => (Func<IEnumerable<string>>)type.GetMethod("Play", BindingFlags.Public | BindingFlags.Static)
                .CreateDelegate(typeof(Func<IEnumerable<string>>)));
}
