/*
 * Requires a static Parse that builds the type from a file name.
 */
using System;

namespace CalneRen.Infrastructure.Interfaces
{

    internal interface IDefinitionFile<TSelf>
    {
        static abstract TSelf Parse(String fileName);
    }
}
