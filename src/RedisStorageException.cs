/*
 * An exception that carries a message and no inner exception.
 */
using System;

namespace Hangfire.Pro.Redis
{
    public class RedisStorageException : Exception
    {
        public RedisStorageException(string message)
            : base(message)
        {
        }
    }
}
