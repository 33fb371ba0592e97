using System;
using System.Collections.Generic;
using System.Text;
using Zalnovel.Platform;

namespace Zalnovel.Core
{
    public class ByteCode
    {
        public static void Append(List<byte> result, byte p)
        {
            result.Add(p);
        }

        public static void Append(List<byte> result, short p)
        {
            result.AddRange(BitConverter.GetBytes(p));
        }

        public static void Append(List<byte> result, int p)
        {
            result.AddRange(BitConverter.GetBytes(p));
        }

        public static void Append(List<byte> result, string p)
        {
            var enc = Encoding.GetEncoding(1251);
            result.AddRange(enc.GetBytes(p));
        }

        public static void AppendVariant(List<byte> data, string value)
        {
            if ( value == "True" )
                data.Add( (byte)DataType.True );
            else if ( value == "False" )
                data.Add( (byte)DataType.False );
            else
            {
                int v;
                if ( int.TryParse( value, out v ) )
                {
                    data.Add( (byte)DataType.Integer );
                    Append( data, v );
                }
                else if ( Zalnovel.Platform.HexString.TryConvertToInt( value, out v ) )
                {
                    data.Add( (byte)DataType.Integer );
                    Append( data, v );
                }
                else
                {
                    if ( MetaText.IsArray( value ) )
                    {
                        if ( MetaText.IsByteVector( value ) )
                        {
                            data.Add( (byte)DataType.ByteArray );
                            var hex = MetaText.ConvertArrayToHexString( value );
                            data.AddRange( HexString.ToByteArray( hex ) );
                        }
                        else
                        {
                            var items = MetaText.ParseArray( value );

                            data.Add( (byte)DataType.Array );
                            Append( data, items.Count );
                            foreach ( var i in items )
                            {
                                AppendVariant( data, i );
                            }
                        }
                    }
                    else if ( MetaText.IsExpression( value ) && value.Contains( "." ) )
                    {
                        var v2 = MetaText.UnwindExpression( value );

                        data.Add( (byte)DataType.Symbol );
                        Append( data, v2 );
                        data.Add( (byte)0 );
                    }
                    else
                    {
                        data.Add( (byte)DataType.String );
                        var v2 = MetaText.UnwindString( value );
                        Append( data, v2 );
                        data.Add( (byte)0 );
                    }
                }
            }
        }
    }
}
