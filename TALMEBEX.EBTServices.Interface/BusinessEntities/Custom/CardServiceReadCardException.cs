/*
 * Defines a parameterless exception type that carries no message or inner exception of its own.
 */
using System;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    public class CardServiceReadCardException : Exception
    {
        public CardServiceReadCardException() : base() { }
    }

}
