/*
 * Renders a UTF-8 string as a QR code bitmap in one fixed configuration: version 6, byte mode,
 * level L and mask pattern 0. BuildData packs and pads the 136 data bytes, and AddErrorCorrection
 * splits them into two blocks and appends Reed–Solomon bytes. The function patterns are drawn and
 * marked in a parallel array, then the codewords fill the remaining modules in zigzag order. The
 * mask flips only non-function modules, and the format bits are written last. The function array
 * keeps data and mask away from the fixed patterns, so it must be filled before DrawCodewords and
 * ApplyMask.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace BelreTo
{
    static class QrCode
    {
        const int Version=6; // Binary-Mode L faßt bis 134 Bytes; 6 hat 41 Module.
        const int Size=41;
        const int DataCodewords=136;
        const int EccPerBlock=18; // Level L, zwei Blöcke mit je 68 Daten- und 18 Korrekturbytes.

        public static Bitmap Encode(string text,int scale)
        {
            if(text==null)throw new ArgumentNullException("text");
            byte[] payload=Encoding.UTF8.GetBytes(text);
            // 134 bytes exactly fill the 1088 data bits together with the 12 header bits and 4
            // terminator bits.
            if(payload.Length>134)throw new ArgumentException("LAN-Adresse ist für den QR-Code zu lang.","text");
            if(scale<1)throw new ArgumentOutOfRangeException("scale");
            byte[] data=BuildData(payload);
            byte[] codewords=AddErrorCorrection(data);
            bool[,] modules=new bool[Size,Size];
            bool[,] function=new bool[Size,Size];
            DrawFunctionPatterns(modules,function);
            DrawCodewords(modules,function,codewords);
            ApplyMask(modules,function);
            // Format bits are written with mask 0 to match the pattern ApplyMask used.
            DrawFormatBits(modules,function,0);

            const int quietZone=4;
            // A 4-module white border surrounds the code; scale 4 gives (41 + 8) * 4 = 196 pixels.
            int imageSize=(Size+quietZone*2)*scale;
            Bitmap bitmap=new Bitmap(imageSize,imageSize,PixelFormat.Format24bppRgb);
            using(Graphics g=Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                using(Brush black=new SolidBrush(Color.Black))
                    for(int y=0;y<Size;y++)for(int x=0;x<Size;x++) if(modules[x,y]) g.FillRectangle(black,(x+quietZone)*scale,(y+quietZone)*scale,scale,scale);
            }
            return bitmap;
        }

        static byte[] BuildData(byte[] payload)
        {
            List<int> bits=new List<int>(1088);
            // Byte-mode indicator, followed by an 8-bit length that holds any payload up to 134.
            AppendBits(bits,0x4,4);
            AppendBits(bits,payload.Length,8);
            foreach(byte b in payload)AppendBits(bits,b,8);
            int capacity=DataCodewords*8;
            // Terminator of up to four zero bits, shortened when capacity is nearly reached.
            AppendBits(bits,0,Math.Min(4,capacity-bits.Count));
            while((bits.Count&7)!=0)bits.Add(0);
            byte[] result=new byte[DataCodewords];
            for(int i=0;i<bits.Count;i++)result[i>>3]|=(byte)(bits[i]<<(7-(i&7)));
            int pad=(bits.Count+7)/8;
            // The remaining bytes alternate 0xEC and 0x11. Example: a 20-byte payload gives 4 + 8
            // + 160 + 4 = 176 bits, or 22 bytes, so bytes 22 to 135 are padded starting with 0xEC.
            for(int i=pad;i<result.Length;i++)result[i]=(byte)(((i-pad)&1)==0?0xEC:0x11);
            return result;
        }

        static void AppendBits(List<int> target,int value,int length)
        {
            // Appends the most significant bit first.
            for(int i=length-1;i>=0;i--)target.Add((value>>i)&1);
        }

        static byte[] AddErrorCorrection(byte[] data)
        {
            byte[] divisor=ReedSolomonDivisor(EccPerBlock);
            byte[][] blocks=new byte[2][];
            byte[][] ecc=new byte[2][];
            for(int block=0;block<2;block++)
            {
                blocks[block]=new byte[68];
                Array.Copy(data,block*68,blocks[block],0,68);
                ecc[block]=ReedSolomonRemainder(blocks[block],divisor);
            }
            byte[] result=new byte[172];
            int output=0;
            // Interleaves byte i of block 0, then byte i of block 1, for every data byte, then
            // does the same for the correction bytes, giving 136 + 36 = 172 bytes.
            for(int i=0;i<68;i++)for(int block=0;block<2;block++)result[output++]=blocks[block][i];
            for(int i=0;i<EccPerBlock;i++)for(int block=0;block<2;block++)result[output++]=ecc[block][i];
            return result;
        }

        static byte[] ReedSolomonDivisor(int degree)
        {
            byte[] result=new byte[degree];
            // Generator polynomial coefficients with the highest term implied, built from the
            // constant 1 by multiplying in (x - 2^i) for i from 0 to degree-1.
            result[degree-1]=1;
            byte root=1;
            for(int i=0;i<degree;i++)
            {
                for(int j=0;j<degree;j++)
                {
                    result[j]=Multiply(result[j],root);
                    if(j+1<degree)result[j]^=result[j+1];
                }
                root=Multiply(root,0x02);
            }
            return result;
        }

        static byte[] ReedSolomonRemainder(byte[] data,byte[] divisor)
        {
            byte[] result=new byte[divisor.Length];
            foreach(byte b in data)
            {
                // Polynomial long division in shift-register form: the data byte XOR the leading
                // remainder byte is the factor, the remainder shifts left, and the scaled divisor
                // is XORed in.
                byte factor=(byte)(b^result[0]);
                Array.Copy(result,1,result,0,result.Length-1);
                result[result.Length-1]=0;
                for(int i=0;i<result.Length;i++)result[i]^=Multiply(divisor[i],factor);
            }
            return result;
        }

        static byte Multiply(byte x,byte y)
        {
            int z=0;
            for(int i=7;i>=0;i--)
            {
                // Shift-and-add multiply in GF(256); a shift that carries into bit 8 is reduced by
                // XOR with 0x11D, which keeps z below 256.
                z=(z<<1)^((z>>7)*0x11D);
                if(((y>>i)&1)!=0)z^=x;
            }
            return (byte)z;
        }

        static void DrawFunctionPatterns(bool[,] modules,bool[,] function)
        {
            for(int i=0;i<Size;i++)
            {
                // Timing patterns along row and column 6, alternating dark and light; the finders
                // drawn next overwrite their ends.
                SetFunction(modules,function,6,i,(i&1)==0);
                SetFunction(modules,function,i,6,(i&1)==0);
            }
            DrawFinder(modules,function,3,3);
            DrawFinder(modules,function,Size-4,3);
            DrawFinder(modules,function,3,Size-4);
            // Only one alignment pattern is drawn, centered at (34, 34).
            DrawAlignment(modules,function,34,34);
            // Marks the format areas in function so DrawCodewords skips them; Encode writes the
            // values again after masking.
            DrawFormatBits(modules,function,0);
        }

        static void DrawFinder(bool[,] modules,bool[,] function,int centerX,int centerY)
        {
            for(int dy=-4;dy<=4;dy++)for(int dx=-4;dx<=4;dx++)
            {
                int x=centerX+dx,y=centerY+dy;
                if(x<0||x>=Size||y<0||y>=Size)continue;
                int distance=Math.Max(Math.Abs(dx),Math.Abs(dy));
                // A 9-by-9 reach around centers 3 and Size-4 draws each 7-by-7 finder plus its
                // light one-module separator, skipping cells past the edge; rings at distance 2
                // and 4 are light.
                SetFunction(modules,function,x,y,distance!=2&&distance!=4);
            }
        }

        static void DrawAlignment(bool[,] modules,bool[,] function,int centerX,int centerY)
        {
            for(int dy=-2;dy<=2;dy++)for(int dx=-2;dx<=2;dx++)
                SetFunction(modules,function,centerX+dx,centerY+dy,Math.Max(Math.Abs(dx),Math.Abs(dy))!=1);
        }

        static void DrawFormatBits(bool[,] modules,bool[,] function,int mask)
        {
            int data=(1<<3)|mask; // L-Fehlerkorrektur ist im QR-Bitwert 01.
            int value=data;
            // Computes the 10-bit BCH remainder of the 5 data bits by long division with 0x537,
            // and the 15-bit word is then XORed with a fixed value.
            for(int i=0;i<10;i++)value=(value<<1)^(((value>>9)&1)*0x537);
            int bits=((data<<10)|value)^0x5412;
            // First copy around the top-left finder, skipping index 6 where the timing patterns
            // run; the second copy below is split between the top-right and bottom-left areas.
            for(int i=0;i<=5;i++) SetFunction(modules,function,8,i,Bit(bits,i));
            SetFunction(modules,function,8,7,Bit(bits,6));
            SetFunction(modules,function,8,8,Bit(bits,7));
            SetFunction(modules,function,7,8,Bit(bits,8));
            for(int i=9;i<15;i++) SetFunction(modules,function,14-i,8,Bit(bits,i));
            for(int i=0;i<8;i++) SetFunction(modules,function,Size-1-i,8,Bit(bits,i));
            for(int i=8;i<15;i++) SetFunction(modules,function,8,Size-15+i,Bit(bits,i));
            // One module fixed dark beside the bottom-left format copy.
            SetFunction(modules,function,8,Size-8,true);
        }

        static bool Bit(int value,int index)
        {
            return ((value>>index)&1)!=0;
        }

        static void SetFunction(bool[,] modules,bool[,] function,int x,int y,bool black)
        {
            modules[x,y]=black;
            function[x,y]=true;
        }

        static void DrawCodewords(bool[,] modules,bool[,] function,byte[] data)
        {
            int bit=0;
            for(int right=Size-1;right>=1;right-=2)
            {
                // Column 6 holds the vertical timing pattern, so the column pair shifts left by
                // one once the sweep reaches it.
                if(right==6)right--;
                for(int vertical=0;vertical<Size;vertical++)
                {
                    // Direction alternates per pair: for right 40, (41 & 2) == 0, so the first
                    // pair is filled from bottom to top.
                    int y=(((right+1)&2)==0)?Size-1-vertical:vertical;
                    for(int column=0;column<2;column++)
                    {
                        int x=right-column;
                        if(function[x,y])continue;
                        // Modules left over after all 172 codewords keep the value false.
                        if(bit<data.Length*8)
                        {
                            modules[x,y]=((data[bit>>3]>>(7-(bit&7)))&1)!=0;
                            bit++;
                        }
                    }
                }
            }
        }

        static void ApplyMask(bool[,] modules,bool[,] function)
        {
            // Checkerboard mask that flips data modules where x + y is even.
            for(int y=0;y<Size;y++)for(int x=0;x<Size;x++) if(!function[x,y]&&((x+y)&1)==0)modules[x,y]=!modules[x,y];
        }
    }
}
