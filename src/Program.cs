/*
 * Entry point that passes the command-line arguments unchanged to the tension/compression driver.
 */
using System;

using GALDALOR.Sesam.Commons.IO.SifLib.IO;
using GALDALOR.Sesam.TensionCompression.Library;

namespace GALDALOR.Sesam.TensionCompression.Driver
{
    static class Program
    {
        private static void Main(String[] args) {
            TcDriver.TensionCompressionDriver(args);
        }
    }
}
