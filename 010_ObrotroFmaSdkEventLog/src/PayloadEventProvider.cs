/*
 * Writes ETW events with one payload item per argument. TemplateWriteEvent first checks that the
 * provider is enabled for the descriptor's level and keywords. It then pins each argument in
 * memory and fills a stack array of PayloadData entries with each address and size. That array
 * goes to the base WriteEvent. Value types are pinned as boxed copies, strings as UTF-16, and
 * other objects by their string form. Every pin is freed in a finally block once the write returns
 * or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>
    /// Referense from http://msdn.microsoft.com/en-us/magazine/cc163894.aspx
    /// </summary>
    public class PayloadEventProvider : System.Diagnostics.Eventing.EventProvider
    {
        /// <summary>
        /// The Guid names the provider to register; EventLogManager catches
        /// PlatformNotSupportedException or TypeInitializationException from this call and falls
        /// back to the classic event log.
        /// </summary>
        internal PayloadEventProvider(Guid id) : base(id)
        {
        }

        /// <summary>
        /// Modifies the base cass implemetation to support unicode string
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        [SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
        internal unsafe bool TemplateWriteEvent(ref EventDescriptor eventDescriptor, params object[] args)
        {
            // Stays false when the provider is disabled for this level and keywords, so callers
            // get false both for a filtered event and for a write the base call rejects.
            bool eventWritten = false;

            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords) == true)
            {
                // Length is read with no null check, so callers must pass an array, even an empty
                // one.
                int argsLength = args.Length;

                if (argsLength == 0)
                {
                    // With no arguments this goes through the base overload, passing an empty
                    // payload.
                    eventWritten = this.WriteEvent(ref eventDescriptor, 0, IntPtr.Zero);
                }
                else
                {
                    //
                    // In this case we simply call the normal WriteEvent where each element in args correspons to a single payload element for the event
                    // 
                    PayloadData* userData = stackalloc PayloadData[argsLength];
                    // The stack array holds one 16-byte entry per argument, so 3 arguments take 48
                    // bytes; it lives only until this method returns, which covers the write
                    // below.
                    PayloadData* currentData = userData;

                    // Collects every handle pinned so far, so the finally block can free them even
                    // when a later argument throws.
                    List<GCHandle> handleList = new List<GCHandle>(argsLength);
                    GCHandle handle;
                    byte[] bytes = null;
                    string str = String.Empty;

                    try
                    {
                        // Advances in step with the foreach, so entry i always describes args[i].
                        int i = 0;
                        foreach (object arg in args)
                        {
                            if (arg is sbyte)
                            {
                                // Pinning a boxed copy keeps the value at a fixed address until
                                // its handle is freed; Size is the byte count ETW reads from that
                                // address.
                                handle = GCHandle.Alloc((sbyte)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(sbyte);
                            }
                            else if (arg is Byte)
                            {
                                handle = GCHandle.Alloc((Byte)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(Byte);
                            }
                            else if (arg is Int16)
                            {
                                handle = GCHandle.Alloc((Int16)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(Int16);
                            }
                            else if (arg is UInt16)
                            {
                                handle = GCHandle.Alloc((UInt16)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(UInt16);
                            }
                            else if (arg is Int32)
                            {
                                handle = GCHandle.Alloc((Int32)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(Int32);
                            }
                            else if (arg is UInt32)
                            {
                                handle = GCHandle.Alloc((UInt32)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(UInt32);
                            }
                            else if (arg is Int64)
                            {
                                handle = GCHandle.Alloc((Int64)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(Int64);
                            }
                            else if (arg is UInt64)
                            {
                                handle = GCHandle.Alloc((UInt64)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(UInt64);
                            }
                            else if (arg is float)
                            {
                                handle = GCHandle.Alloc((float)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(float);
                            }
                            else if (arg is double)
                            {
                                handle = GCHandle.Alloc((double)arg, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(double);
                            }
                            else if (arg is bool)
                            {
                                // A bool is sent as a 4-byte int, 1 for true and 0 for false.
                                handle = GCHandle.Alloc((bool)arg ? 1 : 0, GCHandleType.Pinned);
                                currentData[i].Size = sizeof(int);
                            }
                            else if (arg is Guid)
                            {
                                handle = GCHandle.Alloc((Guid)arg, GCHandleType.Pinned);
                                currentData[i].Size = (uint)sizeof(Guid);
                            }
                            else if (arg is IntPtr)
                            {
                                handle = GCHandle.Alloc((IntPtr)arg, GCHandleType.Pinned);
                                currentData[i].Size = (uint)sizeof(IntPtr);
                            }
                            else if (arg is DateTime)
                            {
                                // A DateTime is sent as its 64-bit ToFileTime value rather than as
                                // the struct itself.
                                handle = GCHandle.Alloc(((DateTime)arg).ToFileTime(), GCHandleType.Pinned);
                                currentData[i].Size = sizeof(Int64);
                            }
                            else if (arg is SecurityIdentifier)
                            {
                                // The SID's binary form is copied into a byte array, and that
                                // array is what gets pinned, with Size equal to BinaryLength.
                                bytes = new byte[((SecurityIdentifier)arg).BinaryLength];
                                ((SecurityIdentifier)arg).GetBinaryForm(bytes, 0);
                                handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                                currentData[i].Size = (uint)((SecurityIdentifier)arg).BinaryLength;
                            }
                            else
                            {
                                // Every other type ends up as a string: null gives an empty
                                // string, and any other object gives its ToString result.
                                str = arg as string;

                                if (str == null)
                                {
                                    if (arg == null)
                                    {
                                        str = String.Empty;
                                    }
                                    else
                                    {
                                        str = arg.ToString();
                                    }
                                }

                                handle = GCHandle.Alloc(str, GCHandleType.Pinned);
                                // Counts UTF-16 bytes plus a two-byte terminator, so "abc" gives
                                // (3 + 1) * 2 = 8 and an empty string gives 2.
                                currentData[i].Size = (uint)((str.Length + 1) * 2);
                            }

                            // The address is stored as a 64-bit value, so the entry layout is the
                            // same in 32-bit and 64-bit processes.
                            currentData[i].Pointer = (ulong)handle.AddrOfPinnedObject();
                            handleList.Add(handle);
                            i++;
                        }

                        // currentData still points at the first entry, since only the index moves,
                        // so the whole array of argsLength entries is passed.
                        eventWritten = this.WriteEvent(ref eventDescriptor, argsLength, (System.IntPtr)(void*)currentData);
                    }
                    finally
                    {
                        // Runs after the write returns or throws; freeing the pins any earlier
                        // would let the garbage collector move data the entries still point at.
                        foreach (GCHandle h in handleList)
                        {
                            h.Free();
                        }

                        handleList.Clear();
                    }
                }
            }

            return eventWritten;
        }

        /// <summary>
        /// An explicit 16-byte layout with the address at offset 0, the size at 8 and a reserved
        /// field at 12, which is one ETW data descriptor per payload item.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        unsafe private struct PayloadData
        {
            [FieldOffset(0)]
            internal ulong Pointer;
            [FieldOffset(8)]
            internal uint Size;
            [FieldOffset(12)]
            internal int Reserved;
        } 
    }
}
