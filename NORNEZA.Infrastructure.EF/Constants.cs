/*
 * Holds one internal list naming the connection resolver types treated as special: by table and by
 * schema.
 */
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.EF.Configuration;
using NORNEZA.Infrastructure.Utility;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.EF
{
    public class Constants
    {
        /// <summary>
        /// The field is static and not readonly, so a change made anywhere in this assembly is seen
        /// by every reader.
        /// </summary>
        internal static List<ConnectionResolverType> specialConnectionTypes = new List<ConnectionResolverType>() { ConnectionResolverType.ByTable, ConnectionResolverType.BySchema };
    }
}
