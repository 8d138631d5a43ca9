/*
 * Exception type that carries only a message and passes it to the base Exception.
 */
using System;

namespace PelteRa.Models.Exceptions;

public class ConsistencyException : Exception
{
    public ConsistencyException(string message)
        : base(message) { }
}
