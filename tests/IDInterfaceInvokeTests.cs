/*
 * Runs ReadCardId against reader directories under the test output folder, picked through
 * CARDAPI3_READER set with libc setenv. One test checks each field of a successful read; the other
 * checks that a failed read returns the reader's error text, leaves the table null and closes the
 * reader.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace IdSydeDor.Tests
{
    public class IDInterfaceInvokeTests
    {
        /// <summary>
        /// Directory holding the card data, including the photo.bmp that the returned photo bytes
        /// must equal.
        /// </summary>
        private static readonly string Reader = Path.Combine(AppContext.BaseDirectory, "reader");

        //.NET的环境变量不传给本机getenv, 故经libc设置读卡器
        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void ReadCardIdReturnsTheCardOnTheReader()
        {
            Hashtable ht;
            setenv("CARDAPI3_READER", Reader, 1);
            Assert.Equal("Success", new IDInterfaceInvoke().ReadCardId("0", out ht));
            Assert.Equal("张三", ht["Name"]);
            Assert.Equal((short)1, ht["Sex"]);
            Assert.Equal("110101199003070011", ht["CertNo"]);
            Assert.Equal(new DateTime(1990, 3, 7), ht["Birthday"]);
            Assert.Equal("北京市东城区景山前街4号", ht["Address"]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Reader, "photo.bmp")), (byte[])ht["Photo"]);
            // A successful read must not leave an image.bmp file in the output folder.
            Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "image.bmp")));
        }

        [Theory]
        [InlineData("no reader", "no card reader found")]
        [InlineData(".", "no card on the reader")]
        public void ReadCardIdReturnsTheReaderErrorText(string reader, string error)
        {
            Hashtable ht;
            // "no reader" names a path that does not exist; "." is the output folder itself, which
            // holds no card.
            setenv("CARDAPI3_READER", Path.Combine(AppContext.BaseDirectory, reader), 1);
            Assert.Equal(error, new IDInterfaceInvoke().ReadCardId("0", out ht));
            Assert.Null(ht);
            Assert.NotEqual(0, IDInterfaceInvoke.CloseCardReader()); //读卡器已关闭
        }
    }
}
