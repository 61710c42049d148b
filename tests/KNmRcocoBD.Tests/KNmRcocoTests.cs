using System;
using System.Runtime.InteropServices;
using KNmRcocoBD;
using Xunit;

namespace KNmRcocoBD.Tests
{
    public class KNmRcocoTests
    {
        [Fact]
        public void LlamadaSinSetAppserverEsComException()
        {
            KNmRcoco cliente = new KNmRcoco();
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }
    }
}
