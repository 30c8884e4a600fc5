/*
 * Signals CardDAV requests this server cannot handle, such as bad URLs or unsupported queries.
 */
using System;

namespace CardDav;

public class CardDavException : Exception
{
    public CardDavException(string message) : base(message)
    {
    }
}
