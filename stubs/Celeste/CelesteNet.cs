// Stand-in for CelesteNet's binary reader and writer, which carry Vector2 as two floats.
using System.IO;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteNet
{
    public class CelesteNetBinaryReader : BinaryReader
    {
        public CelesteNetBinaryReader(Stream input) : base(input)
        {
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
    }
}

namespace Celeste.Mod.CelesteNet.DataTypes
{
    public class CelesteNetBinaryWriter : BinaryWriter
    {
        public CelesteNetBinaryWriter(Stream output) : base(output)
        {
        }

        public void Write(Vector2 value)
        {
            Write(value.X);
            Write(value.Y);
        }
    }
}
