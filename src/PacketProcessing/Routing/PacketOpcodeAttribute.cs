/*
 * Marks a processor class with an opcode it handles. The attribute can repeat, so one class can
 * claim several opcodes, and subclasses do not inherit it.
 */
using System;

namespace AionDpsMeter.Services.PacketProcessing.Routing
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    internal sealed class PacketOpcodeAttribute : Attribute
    {
        public PacketOpcodeAttribute(ushort opcode)
        {
            Opcode = opcode;
        }

        public ushort Opcode { get; }
    }
}
