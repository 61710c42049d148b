// Stand-in for the application server: accepts net.tcp connections (.NET Message Framing, duplex
// session, binary encoding, no security), serves each one as a session with its own
// ServicioRcoco, and dispatches every request by its Action to the IRcocoWcfService method.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KNmRcocoBD.ServiceReference;

namespace RcocoServer
{
    public class Servidor
    {
        const string Ns = "http://valrevia";
        static readonly Type[] TiposConocidos = new[] { typeof(object[]) };
        static readonly Dictionary<string, MethodInfo> Operaciones = new Dictionary<string, MethodInfo>();

        readonly int port;
        readonly List<TcpClient> conexiones = new List<TcpClient>();
        TcpListener listener;

        static Servidor()
        {
            foreach (MethodInfo metodo in typeof(IRcocoWcfService).GetMethods())
            {
                Operaciones[metodo.GetCustomAttribute<OperationContractAttribute>().Action] = metodo;
            }
        }

        public Servidor(int port)
        {
            this.port = port;
        }

        public void Iniciar()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Aceptar);
        }

        /// <summary>
        /// Stops listening and closes every open connection, so old client channels fail.
        /// </summary>
        public void Detener()
        {
            listener.Stop();
            lock (conexiones)
            {
                foreach (TcpClient conexion in conexiones)
                {
                    conexion.Close();
                }
                conexiones.Clear();
            }
        }

        async Task Aceptar()
        {
            while (true)
            {
                TcpClient conexion;
                try
                {
                    conexion = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (conexiones)
                {
                    conexiones.Add(conexion);
                }
                // Each session blocks on its reads, so it gets its own thread, not a pool thread.
                new Thread(() => Atender(conexion)) { IsBackground = true }.Start();
            }
        }

        void Atender(TcpClient conexion)
        {
            try
            {
                using (conexion)
                {
                    // Records go out in small writes: without this each reply waits for a delayed ACK.
                    conexion.NoDelay = true;
                    NetworkStream stream = conexion.GetStream();
                    LeerPreambulo(stream);
                    stream.WriteByte(0x0B);
                    MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                    ServicioRcoco servicio = new ServicioRcoco();
                    while (LeerByte(stream) == 0x06)
                    {
                        int tamano = LeerTamano(stream);
                        byte[] buffer = buffers.TakeBuffer(tamano);
                        stream.ReadExactly(buffer, 0, tamano);
                        Message peticion = encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, tamano), buffers, encoder.ContentType);
                        Message respuesta = Despachar(servicio, peticion);
                        ArraySegment<byte> datos = encoder.WriteMessage(respuesta, int.MaxValue, buffers, 0);
                        stream.WriteByte(0x06);
                        EscribirTamano(stream, datos.Count);
                        stream.Write(datos.Array, datos.Offset, datos.Count);
                        buffers.ReturnBuffer(datos.Array);
                    }
                    stream.WriteByte(0x07);
                }
            }
            catch (Exception)
            {
                // The connection was closed or broken: its session ends here.
            }
            lock (conexiones)
            {
                conexiones.Remove(conexion);
            }
        }

        static Message Despachar(ServicioRcoco servicio, Message peticion)
        {
            // An Action outside the contract throws here, outside the try below, so Atender drops
            // the whole connection; a WCF host would answer with an action-not-supported fault
            // instead.
            MethodInfo metodo = Operaciones[peticion.Headers.Action];
            ParameterInfo[] parametros = metodo.GetParameters();
            object[] argumentos = new object[parametros.Length];
            XmlDictionaryReader reader = peticion.GetReaderAtBodyContents();
            reader.ReadStartElement(metodo.Name, Ns);
            for (int i = 0; i < parametros.Length; i++)
            {
                if (!parametros[i].IsOut && reader.IsStartElement(parametros[i].Name, Ns))
                {
                    argumentos[i] = Serializador(parametros[i].ParameterType, parametros[i].Name).ReadObject(reader);
                }
            }
            Message respuesta;
            try
            {
                object resultado = metodo.Invoke(servicio, argumentos);
                respuesta = Message.CreateMessage(peticion.Version, metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                    new CuerpoRespuesta(metodo, resultado, argumentos));
            }
            catch (TargetInvocationException ex)
            {
                respuesta = Message.CreateMessage(peticion.Version, new FaultCode("Receiver"), ex.InnerException.Message,
                    "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = peticion.Headers.MessageId;
            return respuesta;
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, TiposConocidos);
        }

        /// <summary>
        /// The reply body: OpResponse holding OpResult (if not void), then each out or ref part.
        /// </summary>
        class CuerpoRespuesta : BodyWriter
        {
            readonly MethodInfo metodo;
            readonly object resultado;
            readonly object[] argumentos;

            public CuerpoRespuesta(MethodInfo metodo, object resultado, object[] argumentos) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.argumentos = argumentos;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(metodo.Name + "Response", Ns);
                if (metodo.ReturnType != typeof(void))
                {
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(writer, resultado);
                }
                ParameterInfo[] parametros = metodo.GetParameters();
                for (int i = 0; i < parametros.Length; i++)
                {
                    if (parametros[i].ParameterType.IsByRef)
                    {
                        Serializador(parametros[i].ParameterType, parametros[i].Name).WriteObject(writer, argumentos[i]);
                    }
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads the client's preamble records up to the preamble end (0x0C).
        /// </summary>
        static void LeerPreambulo(Stream stream)
        {
            int registro;
            while ((registro = LeerByte(stream)) != 0x0C)
            {
                switch (registro)
                {
                    case 0x00:
                        LeerByte(stream);
                        LeerByte(stream);
                        break;
                    case 0x01:
                    case 0x03:
                        LeerByte(stream);
                        break;
                    case 0x02:
                    case 0x04:
                        stream.ReadExactly(new byte[LeerTamano(stream)]);
                        break;
                    default:
                        throw new InvalidDataException("Registro de preámbulo no soportado: " + registro);
                }
            }
        }

        static int LeerByte(Stream stream)
        {
            int valor = stream.ReadByte();
            if (valor < 0)
            {
                throw new EndOfStreamException();
            }
            return valor;
        }

        static int LeerTamano(Stream stream)
        {
            int tamano = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int valor = LeerByte(stream);
                tamano |= (valor & 0x7F) << desplazamiento;
                if ((valor & 0x80) == 0)
                {
                    return tamano;
                }
            }
        }

        static void EscribirTamano(Stream stream, int tamano)
        {
            while (tamano >= 0x80)
            {
                stream.WriteByte((byte)(tamano | 0x80));
                tamano >>= 7;
            }
            stream.WriteByte((byte)tamano);
        }
    }
}
