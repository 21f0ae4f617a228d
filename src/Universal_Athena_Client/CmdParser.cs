using System;
using System.Text;

namespace DorteRa.UniversalAthenaClient
{
    internal sealed class CmdBuilder
    {
        /// <summary>
        /// Frame layout: the 6 ASCII bytes "Athena", then Int16 version 1, command, key and content
        /// length, then the content. The header is 14 bytes, so 4 bytes of content give an 18-byte
        /// frame.
        /// </summary>
        public static Byte[] Construct(Int32 Key, AthenaCmdType Cmd, Byte[] Content)
        {
            ByteArrayBuilder vByteBuilder = new ByteArrayBuilder();

            vByteBuilder.Add("Athena");
            vByteBuilder.Add((Int16)1);//Add Version Number 1
            vByteBuilder.Add((Int16)Cmd);
            // Only the low 16 bits of Key are sent. Keys from KeyGenerator stay within 1 to 32766,
            // so they survive the cast.
            vByteBuilder.Add((Int16)Key);

            Int32 vContentLength = 0;

            if (Content != null)
            {
                vContentLength = Content.Length;
            }
            // Content must stay under 32768 bytes; a longer length wraps negative in the Int16.
            vByteBuilder.Add((Int16)vContentLength);

            vByteBuilder.Add(Content);

            return vByteBuilder.GetBytes();
        }
    }

    internal sealed class CmdParser
    {
        private String mProtocolName = "";
        private bool mIsValid;
        private int mKey;
        private int mCmdID;
        private int mVersion;
        private int mContentLength;
        private Byte[] mContent;

        public int CommandID
        {
            get { return mCmdID; }
        }

        public bool IsValid
        {
            get { return mIsValid; }
        }

        public int MessageKey
        {
            get { return mKey; }
        }

        /// <summary>
        /// Constant 1, the only version the parser's switch and CmdBuilder handle.
        /// </summary>
        public int CurrentVersion
        {
            get { return 1; }
        }

        public int CommandVersion
        {
            get { return mVersion; }
        }

        public Byte[] Content
        {
            get { return mContent; }
        }

        /// <summary>
        /// For non-null input this never throws; any malformed frame only leaves IsValid false.
        /// Null throws from ByteArrayParser before the try.
        /// </summary>
        public CmdParser(Byte[] Command)
        {
            ByteArrayParser vByteParser = new ByteArrayParser(Command);

            try
            {
                // 14 is the header size: 6 name bytes plus four Int16 fields.
                if (Command.Length >= 14)
                {
                    Byte[] vProtocolBytes = vByteParser.ReadBytes(6);
                    mProtocolName = System.Text.Encoding.UTF8.GetString(vProtocolBytes);

                    if (mProtocolName == "Athena")
                    {
                        mVersion = vByteParser.ReadInt16();

                        switch (mVersion)
                        {
                            case 1:
                                mCmdID = vByteParser.ReadInt16();
                                mKey = vByteParser.ReadInt16();
                                mContentLength = vByteParser.ReadInt16();

                                // A negative length makes ReadBytes throw; the catch then marks
                                // the frame invalid.
                                if (mContentLength != 0)
                                {
                                    mContent = vByteParser.ReadBytes(mContentLength);
                                }
                                // Truncated content reads short and fails this check. Bytes after
                                // the declared length are ignored.
                                mIsValid = mContentLength == 0 || mContent.Length == mContentLength;
                                break;
                            default:
                                mIsValid = false;
                                break;
                        }
                    }
                    else
                    {
                        mIsValid = false;
                    }
                }
                else
                {
                    mIsValid = false;
                }
            }
            catch
            {
                mIsValid = false;
            }
        }
    }
}
