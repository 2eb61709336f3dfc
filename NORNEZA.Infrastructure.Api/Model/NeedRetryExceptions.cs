/*
 * Returns the two text fragments in a new list on each call, so a caller may change it freely.
 */
using System.Collections.Generic;
using System.Net.Http;


namespace NORNEZA.Infrastructure.Api.Model
{
    public static class NeedRetryExceptions
    {
        public static List<string> RetryExceptions()
        {
            return new List<string>() { "transient failure", "EntityFrameworkCore" };
        }
    }
}
