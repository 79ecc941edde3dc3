using System;
using Xunit;
using KNmPreccBD;

namespace KNmPreccBD.Tests
{
    public class KNmPreccTests
    {
        [Fact]
        public void Prueba()
        {
            var host = AppServer.Servidor.Iniciar(8601);
            var p = new KNmPrecc();
            p.Set_Appserver("localhost", "8601");
            object o; string e;
            Assert.Equal(0, p.ProgramLogin(new object[] { "admin", "admin123" }, out o, out e));
            host.Close();
        }
    }
}
