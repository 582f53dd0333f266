// Stand-in for the Front API contract: search options and journal event severities.
using System;

namespace Brarovo.Front.Api.Data.Search
{
    public enum SearchType
    {
        Exact,
        Contains
    }

    [Flags]
    public enum ClientFields
    {
        Phones = 1
    }

    [Flags]
    public enum StreetFields
    {
        Name = 1,
        ExternalId = 2
    }
}

namespace Brarovo.Front.Api.Data.JournalEvents
{
    public enum Severity
    {
        Information
    }
}
