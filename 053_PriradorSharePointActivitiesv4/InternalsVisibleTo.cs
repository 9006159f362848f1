// The tests call the internal Office service and its models.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("053_PriradorSharePointActivitiesv4.Tests")]
