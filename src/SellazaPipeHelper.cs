/*
 * Sends and receives length-prefixed byte messages over local named pipes, acting either as server
 * (CreatePipes) or as client (OpenPipes). It uses one duplex pipe when both names match and two
 * one-way pipes otherwise. After either call, ConnectPipes establishes the link; WriteToPipe then
 * frames each message with a 4-byte length and ReadFromPipe reads one frame back.
 * SellazaPipeParameters packs strings, integers and byte arrays into such a message as a run of
 * length-prefixed fields and unpacks them in the same order. Input, Output, IsServer, the stored
 * names and the Canceling flag are shared by every method, and Cancel or ClosePipes tear the
 * streams down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace FirebaseMessagingHelper
{
    public class SellazaPipeHelper
    {
        /// <summary>
        /// Log tag for every Log.d and Log.e call in this class.
        /// </summary>
        public const string TAG = "SellazaPipeHelper";

        /// <summary>
        /// This is the read side; in duplex mode Output refers to this same object, which is why
        /// ClosePipes and Cancel clear Output first when the two match.
        /// </summary>
        private PipeStream Input = null;
        private PipeStream Output = null;

        /// <summary>
        /// Set by CreatePipes and cleared by OpenPipes; ConnectPipes, ReconnectPipes and Cancel
        /// branch on it and cast the streams to the server or client type to match.
        /// </summary>
        private bool IsServer = false;
        /// <summary>
        /// Kept so ReconnectPipes and RecreatePipes can rebuild the same pipes.
        /// </summary>
        private string PipeNameInput = null;
        private string PipeNameOutput = null;

        /// <summary>
        /// Set by Cancel so the exceptions it provokes in pending ConnectPipes or ReadFromPipe
        /// calls are not logged; it stays true until CreatePipes or OpenPipes resets it.
        /// </summary>
        private bool Canceling = false;
        /// <summary>
        /// Cancel triggers these to end a pending server WaitForConnectionAsync; a canceled source
        /// stays canceled, so CreatePipes replaces both.
        /// </summary>
        private System.Threading.CancellationTokenSource InputCancellationToken = new System.Threading.CancellationTokenSource();
        private System.Threading.CancellationTokenSource OutputCancellationToken = new System.Threading.CancellationTokenSource();

        // constructors
        public SellazaPipeHelper()
        {
        }

        // simplex or duplex pipe inputs/outputs (recommended to use one pipe for both, otherwise two separate pipes are used for in/out)
        public bool CreatePipes(string sPipeNameInput, string sPipeNameOutput)
        {
            bool bResult = false;

            try
            {
                Canceling = false;
                PipeNameInput = sPipeNameInput;
                PipeNameOutput = sPipeNameOutput;
                InputCancellationToken = new System.Threading.CancellationTokenSource();
                OutputCancellationToken = new System.Threading.CancellationTokenSource();

                // need to set pipe access rules so that users can share pipes with admins across processes
                PipeSecurity security = new PipeSecurity();
                // The pipe gets only the rules added here: built-in Users may read and write data,
                // attributes and extended attributes, read permissions and synchronize.
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));

                // Any existing streams are closed before new ones replace the fields.
                if ((Input != null) || (Output != null))
                {
                    ClosePipes();
                }

                // check if both pipes are the same (pretty much required for RPC calls)
                if ((sPipeNameInput != null) && (sPipeNameOutput != null) && (sPipeNameInput.Equals(sPipeNameOutput)))
                {
                    // Names match by case-sensitive Equals, so "Pipe" and "pipe" take the two-pipe
                    // branch below. -1 is NamedPipeServerStream.MaxAllowedServerInstances, and
                    // both buffers are 1024 bytes.
                    Input = new NamedPipeServerStream(sPipeNameInput, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
                    Output = Input;
                }
                else
                {
                    // This process reads from the first name and writes to the second, so the
                    // client must pass the two names swapped.
                    Input = new NamedPipeServerStream(sPipeNameInput, PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
                    Output = new NamedPipeServerStream(sPipeNameOutput, PipeDirection.Out, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
                }
                IsServer = true;

                bResult = true;
            }
            catch (Exception ex)
            {
                // Any failure, such as a null pipe name, is logged and reported as false.
                Log.e(TAG, "CreatePipes()", ex);
            }

            return bResult;
        }

        public bool OpenPipes(string sPipeNameInput, string sPipeNameOutput)
        {
            bool bResult = false;

            try
            {
                Canceling = false;
                PipeNameInput = sPipeNameInput;
                PipeNameOutput = sPipeNameOutput;

                // check if both pipes are the same to have a duplex connection
                if ((sPipeNameInput != null) && (sPipeNameOutput != null) && (sPipeNameInput.Equals(sPipeNameOutput)))
                {
                    // "." targets the local machine; building a client stream does not connect it,
                    // which is left to ConnectPipes.
                    Input = new NamedPipeClientStream(".", sPipeNameInput, PipeDirection.InOut);
                    Output = Input;  // same pipe for duplex communication
                }
                else
                {
                    Input = new NamedPipeClientStream(".", sPipeNameInput, PipeDirection.In);
                    // The client's input name must be the server's output pipe and vice versa,
                    // since each end reads from one pipe and writes to the other.
                    Output = new NamedPipeClientStream(".", sPipeNameOutput, PipeDirection.Out);
                }
                IsServer = false;

                bResult = true;
            }
            catch (Exception ex)
            {
                Log.e(TAG, "OpenPipes()", ex);
            }

            return bResult;
        }

        public bool ClosePipes()
        {
            bool bResult = false;

            try
            {
                // In duplex mode both fields hold one stream, so Output is dropped first and the
                // stream is closed once through Input.
                if (Output == Input)
                {
                    Output = null;  // don't close twice
                }

                if (Input != null)
                {
                    Input.Close();
                    Input.Dispose();
                    Input = null;
                }

                if (Output != null)
                {
                    Output.Close();
                    Output.Dispose();
                    Output = null;
                }

                bResult = true;
            }
            catch (Exception ex)
            {
                Log.e(TAG, "ClosePipes()", ex);
            }

            return bResult;
        }

        public bool ConnectPipes(int iTimeoutMS = 10000)
        {
            bool bResult = false;

            try
            {
                if (IsServer)
                {
                    if (Input == Output)
                    {
                        // Task.Wait(timeout) returns false on timeout without stopping the wait; a
                        // cancellation from Cancel surfaces as an AggregateException in the
                        // general catch below.
                        bResult = ((NamedPipeServerStream)Input).WaitForConnectionAsync(InputCancellationToken.Token).Wait(iTimeoutMS);
                    }
                    else
                    {
                        // Each pipe gets the full timeout in turn, so the default can wait up to
                        // 20000 ms in total; && skips the output pipe if the input pipe timed out.
                        bResult = ((NamedPipeServerStream)Input).WaitForConnectionAsync(InputCancellationToken.Token).Wait(iTimeoutMS) &&
                            ((NamedPipeServerStream)Output).WaitForConnectionAsync(OutputCancellationToken.Token).Wait(iTimeoutMS);
                    }
                }
                else
                {
                    // The client's Connect throws TimeoutException instead of returning false, so
                    // reaching the assignment below means every pipe connected.
                    if (Input == Output)
                    {
                        ((NamedPipeClientStream)Input).Connect(iTimeoutMS);
                    }
                    else
                    {
                        ((NamedPipeClientStream)Input).Connect(iTimeoutMS);
                        ((NamedPipeClientStream)Output).Connect(iTimeoutMS);
                    }

                    bResult = true;
                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                // IOException failures return false without logging. Other exceptions are logged
                // unless Cancel caused them: at debug level for timeouts under 10000 ms, and at
                // error level otherwise.
                if (!Canceling)
                {
                    if (iTimeoutMS < 10000)
                    {
                        Log.d(TAG, "ConnectPipes(" + iTimeoutMS + ", " + PipeNameInput + ")", ex);
                    }
                    else
                    {
                        Log.e(TAG, "ConnectPipes(" + iTimeoutMS + ", " + PipeNameInput + ")", ex);
                    }
                }
            }

            return bResult;
        }

        // for cases where the remote process was killed and we need to recreate once connected again
        public void RecreatePipes()
        {
            // Builds server streams from the stored names whatever the current role, ignores the
            // success flag, and still needs ConnectPipes afterwards.
            CreatePipes(PipeNameInput, PipeNameOutput);
        }

        // for cases where we want to reconnect without killing our own process
        public bool ReconnectPipes(int iTimeoutMS = 10000)
        {
            bool bResult = false;
            // Names are copied before ClosePipes; the role picks client OpenPipes or server
            // CreatePipes, each followed by ConnectPipes with the given timeout.
            string pipe_name_input = PipeNameInput;
            string pipe_name_output = PipeNameOutput;

            if (IsServer == false)
            {
                ClosePipes();

                if (OpenPipes(pipe_name_input, pipe_name_output))
                {
                    bResult = ConnectPipes(iTimeoutMS);
                }
            }
            else
            {
                ClosePipes();

                if (CreatePipes(pipe_name_input, pipe_name_output))
                {
                    bResult = ConnectPipes(iTimeoutMS);
                }
            }

            return bResult;
        }

        // write a byte[] to a pipe
        public bool WriteToPipe(byte[] cbData)
        {
            bool bResult = false;
            byte[] cbSize = null;

            try
            {
                // Frame layout is a 4-byte length from BitConverter in machine byte order, then
                // the payload; a 10-byte payload writes 14 bytes in two Write calls.
                cbSize = BitConverter.GetBytes(cbData.Length);
                Output.Write(cbSize, 0, cbSize.Length);
                Output.Write(cbData, 0, cbData.Length);

                bResult = true;
            }
            catch (Exception ex)
            {
                // try to reconnect and try again if the pipe went bad (for example, Remote Helper was killed and run again)
                try
                {
                    Log.d(TAG, "WriteToPipe() failed, reconnecting and trying again. " + ex.ToString());

                    // One retry only: the pipes are rebuilt with a 2000 ms connect timeout and the
                    // whole frame is resent from its header; if reconnecting or resending fails,
                    // false is returned.
                    if (ReconnectPipes(2000))
                    {
                        Output.Write(cbSize, 0, cbSize.Length);
                        Output.Write(cbData, 0, cbData.Length);

                        bResult = true;

                        Log.d(TAG, "WriteToPipe() succeeded after reconnect");
                    }
                }
                catch (Exception ex2)
                {
                    Log.e(TAG, "WriteToPipe()", ex2);
                }
            }

            return bResult;
        }

        // write SellazaPipeParameters to a pipe
        public bool WriteToPipe(SellazaPipeHelper.SellazaPipeParameters pipeParameters)
        {
            bool bResult = false;
            byte[] InputOutput = null;

            // GetOutput returns an array even when nothing was written, which sends a frame of
            // length 0; ReadParametersFromPipe on the other end turns that into null.
            InputOutput = pipeParameters.GetOutput();
            if (InputOutput != null)
            {
                bResult = WriteToPipe(InputOutput);
            }

            return bResult;
        }

        // read a byte[] from a pipe
        public byte[] ReadFromPipe()
        {
            byte[] cbSize = new byte[4];
            byte[] cbBuffer = null;

            try
            {
                int iHeaderRead = 0;
                // Read can return fewer bytes than asked, so the 4-byte header is gathered in a
                // loop; if the stream ends first, the unfilled header bytes stay zero.
                while (iHeaderRead < cbSize.Length)
                {
                    int iRead = Input.Read(cbSize, iHeaderRead, cbSize.Length - iHeaderRead);
                    if (iRead <= 0)
                    {
                        break;
                    }
                    iHeaderRead += iRead;
                }

                // When nothing was read at all the length is 0, and an empty array is returned
                // rather than null.
                int iLength = BitConverter.ToInt32(cbSize, 0);
                if (iLength < 0)
                {
                    // A negative length is thrown into the catch below, so the method returns
                    // null.
                    throw new InvalidDataException("Invalid message length: " + iLength);
                }

                // read the message in chunks so memory only grows with the data actually received
                using (MemoryStream msBuffer = new MemoryStream())
                {
                    // Example: a 10000-byte message uses a 4096-byte chunk and needs at least
                    // three reads (4096, 4096, 1808); a 0-byte message allocates an empty chunk
                    // and skips the loop.
                    byte[] cbChunk = new byte[Math.Min(iLength, 4096)];
                    int iRemaining = iLength;
                    while (iRemaining > 0)
                    {
                        int iRead = Input.Read(cbChunk, 0, Math.Min(iRemaining, cbChunk.Length));
                        if (iRead <= 0)
                        {
                            // Ending mid-message throws and discards what was gathered; the catch
                            // returns null.
                            throw new EndOfStreamException("Pipe closed before the full message was received");
                        }
                        msBuffer.Write(cbChunk, 0, iRead);
                        iRemaining -= iRead;
                    }
                    cbBuffer = msBuffer.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only when Cancel did not cause them, and null is returned
                // either way.
                if (!Canceling)
                {
                    Log.e(TAG, "ReadFromPipe()", ex);
                }
            }

            return cbBuffer;
        }

        // read SellazaPipeParameters from a pipe
        public SellazaPipeHelper.SellazaPipeParameters ReadParametersFromPipe()
        {
            byte[] cbInputOutput = null;

            cbInputOutput = ReadFromPipe();
            // A failed read and a zero-length frame both give null, so callers cannot tell them
            // apart.
            if ((cbInputOutput == null) || (cbInputOutput.Length == 0))
            {
                return null;
            }

            return new SellazaPipeHelper.SellazaPipeParameters(cbInputOutput);
        }

        public bool IsInputAvailable()
        {
            // Only the input stream is checked, whereas IsConnected below requires both.
            return Input.IsConnected;
        }

        public bool IsConnected
        {
            get
            {
                // In duplex mode the same stream is checked twice.
                return ((Input != null) && (Input.IsConnected) && (Output != null) && (Output.IsConnected));
            }
        }

        public void Cancel()
        {
            // Set before teardown so pending reads and connects fail without logging.
            Canceling = true;
            if (Output == Input)
            {
                Output = null;
            }

            if (Input != null)
            {
                // A stream still waiting has its token canceled to end a pending server
                // WaitForConnectionAsync; a connected server stream is disconnected first, and a
                // connected client stream is only disposed.
                if (!Input.IsConnected)
                {
                    InputCancellationToken.Cancel();
                }
                else if (IsServer)
                {
                    ((NamedPipeServerStream)Input).Disconnect();
                }
                // Cancel leaves IsServer and the stored names untouched, so ReconnectPipes or
                // RecreatePipes can rebuild the same pipes afterwards.
                Input.Dispose();
                Input = null;
            }

            if (Output != null)
            {
                if (!Output.IsConnected)
                {
                    OutputCancellationToken.Cancel();
                }
                else if (IsServer)
                {
                    ((NamedPipeServerStream)Output).Disconnect();
                }
                Output.Dispose();
                Output = null;
            }
        }

        /// <summary>
        /// Write calls append fields to Output and GetOutput joins them. The byte[] constructor
        /// loads a received body, whose fields the Read calls must consume in the order they were
        /// written, since fields carry no type tags.
        /// </summary>
        public class SellazaPipeParameters
        {
            // helper class for parameter passing
            private byte[] Data = null;
            /// <summary>
            /// Read cursor into Data; each successful ReadParameter advances it past a 4-byte
            /// length and its payload.
            /// </summary>
            private int Position = 0;
            private List<SellazaPipeParameter> Output = new List<SellazaPipeParameter>();

            // constructors

            public SellazaPipeParameters()
            {
            }

            public SellazaPipeParameters(byte[] cbData)
            {
                Data = cbData;
            }

            // read parameter from data pipe
            private byte[] ReadParameter(out Int32 iSize)
            {
                return ReadParameter(out iSize, 0);
            }

            private byte[] ReadParameter(out Int32 iSize, Int32 iExtraSize)
            {
                byte[] resultBuffer = null;

                // A field needs at least 4 bytes left for its length; otherwise iSize is 0 and
                // null is returned.
                if ((Data != null) && (Data.Length > 0) && (Position >= 0) && ((Data.Length - Position) >= 4))
                {
                    iSize = BitConverter.ToInt32(Data, Position);  // data length
                    // Position moves past the header before the size is checked, so after a
                    // rejected size the next read starts at the following bytes.
                    Position += 4;
                    // Rejects negative sizes, sizes larger than the bytes left, and sizes whose
                    // sum with iExtraSize would overflow Int32. Example: with 12 bytes of Data and
                    // a header of 8, bytes 4 to 11 are copied and Position becomes 12.
                    if ((iSize >= 0) && (iExtraSize >= 0) && (iSize <= (Data.Length - Position)) && (iSize <= (Int32.MaxValue - iExtraSize)))
                    {
                        // iExtraSize zero bytes are added after the payload; every call here
                        // passes 0.
                        resultBuffer = new byte[iSize + iExtraSize];
                        Array.Copy(Data, Position, resultBuffer, 0, iSize);
                        Position += iSize;
                    }
                }
                else
                {
                    iSize = 0;
                }

                return resultBuffer;
            }

            // read string parameter
            public Boolean ReadParameterString(out string sResult)
            {
                byte[] data = null;
                Boolean bFound = false;
                Int32 iSize = 0;

                sResult = "";
                data = ReadParameter(out iSize, 0);
                // Strings are UTF-16 via Encoding.Unicode, so "Hi" is 4 bytes; an empty string,
                // written as 0 bytes, reads back as false with sResult empty.
                if ((data != null) && (iSize >= 2))
                {
                    sResult = Encoding.Unicode.GetString(data);
                    bFound = true;
                }

                return bFound;
            }

            // read Int32 parameter
            public Boolean ReadParameterInt(out Int32 iResult)
            {
                Boolean bResult = false;
                byte[] data = null;
                Int32 iSize = 0;

                iResult = 0;
                data = ReadParameter(out iSize);
                // Exactly 4 bytes are required; a field of any other size is consumed but reported
                // as false.
                if ((data != null) && (data.Length == 4))
                {
                    iResult = BitConverter.ToInt32(data, 0);
                    bResult = true;
                }

                return bResult;
            }

            // read binary parameter
            public Boolean ReadParameterBinary(out byte[] cbResult)
            {
                Boolean bResult = false;
                byte[] data = null;
                Int32 iSize = 0;

                cbResult = null;
                data = ReadParameter(out iSize);
                // An empty byte array is consumed but reported as false, with cbResult null.
                if ((data != null) && (data.Length > 0))
                {
                    cbResult = data;
                    bResult = true;
                }

                return bResult;
            }

            // write output buffers
            public byte[] GetOutput()
            {
                byte[] Buffer = null;
                Int32 iCount = 0;
                Int32 i = 0;
                Int32 iSize = 0;
                Int32 k = 0;
                SellazaPipeParameter Parameter = null;

                // Two passes are made, first for the total size (4 header bytes plus the data of
                // each field) and then for the copy. Example: an Int32 and the string "Hi" give
                // 4+4 + 4+4 = 16 bytes.
                iCount = Output.Count;
                for (i = 0; i < iCount; i++)
                {
                    Parameter = Output[i];
                    // Parameters with null Data are skipped with no header at all, so the reader
                    // sees the next field in their place.
                    if (Parameter.Data != null)
                    {
                        iSize += Parameter.Data.Length + 4;
                    }
                }

                k = 0;
                Buffer = new byte[iSize];
                for (i = 0; i < iCount; i++)
                {
                    Parameter = Output[i];
                    if (Parameter.Data != null)
                    {
                        // Length headers use BitConverter in machine byte order, as ReadParameter
                        // does.
                        Array.Copy(BitConverter.GetBytes(Parameter.Data.Length), 0, Buffer, k, 4);  // data length
                        k += 4;
                        Array.Copy(Parameter.Data, 0, Buffer, k, Parameter.Data.Length);
                        k += Parameter.Data.Length;
                    }
                }

                return (Buffer);
            }

            // write string parameter
            public void WriteParameterString(string sValue)
            {
                // Encoded with Encoding.Unicode to match ReadParameterString.
                SellazaPipeParameter Parameter = new SellazaPipeParameter(Encoding.Unicode.GetBytes(sValue));
                Output.Add(Parameter);
            }

            // write Int32 parameter
            public void WriteParameterInt(Int32 iValue)
            {
                SellazaPipeParameter Parameter = new SellazaPipeParameter(BitConverter.GetBytes(iValue));
                Output.Add(Parameter);
            }

            // write binary parameter
            public void WriteParameterBinary(byte[] cbValue)
            {
                // The array is held by reference until GetOutput copies it, so changes made before
                // that call are sent.
                SellazaPipeParameter Parameter = new SellazaPipeParameter(cbValue);
                Output.Add(Parameter);
            }
        }

        /// <summary>
        /// Holds one field's raw bytes for SellazaPipeParameters; Data is public and may be null,
        /// in which case GetOutput leaves the field out.
        /// </summary>
        public class SellazaPipeParameter
        {
            public byte[] Data;

            public SellazaPipeParameter()
            {
            }

            public SellazaPipeParameter(byte[] cbData)
            {
                Data = cbData;
            }
        }
    }
}
