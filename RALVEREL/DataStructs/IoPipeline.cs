/*
 * Wires a port, protocol, packet engine, packet ring and sensor backends into one receive pipeline
 * and owns its two threads. The constructor only stores the parts. init prepares the engine and
 * ring, creates the threads, binds the parts to each other, then starts the threads. ThreadRX0
 * gets the protocol and ring, while ThreadRX1 gets only the engine and ring. destroy tears
 * everything down at most once.
 */
using System;
using System.Linq;
using RALVEREL.Port;
using RALVEREL.Protocol;
using RALVEREL.Sensor;
using RALVEREL.Threads;


namespace RALVEREL.DataStructs
{
    public class IOPipeline
    {
        public IPort            Port        { get; private set; }
        public IPortManager     PortManager { get; }
        public ThreadRX0        ThreadRX0   { get; private set; }
        public ThreadRX1        ThreadRX1   { get; private set; }
        public IProtocol        Protocol    { get; private set; }
        public CircularBufferPacket Buffer  { get; }
        public ISensorFrontent      Sensor  { get; }

        public SensorBackend[]  SensorBackends { get; }

        public PacketEngine     PacketEngine { get; }
        private bool            disposed;

        public IOPipeline(IPort port, IPortManager port_mgr, ISensorFrontent sensor, SensorBackend[] sensor_backends, IProtocol protocol)
        {
            Port     = port;
            PortManager = port_mgr;
            Sensor      = sensor;
            SensorBackends =   sensor_backends;
            Protocol      = protocol;
            PacketEngine  = new PacketEngine();
            Buffer        = new CircularBufferPacket();
        }

        /// <summary>
        /// Call before SuspendRX, ResumeRX or destroy, which use the threads created here; the ring
        /// is initialized before the threads that share it exist.
        /// </summary>
        public void init()
        {
            PacketEngine.init();
            Buffer.init();

            //create threads
            ThreadRX0   = new ThreadRX0(Protocol, PacketEngine, Buffer);
            ThreadRX1    = new ThreadRX1(PacketEngine, Buffer);
                        
            //bindings
            SensorBackend.bind_sensor_backends_to_frontent(SensorBackends, Sensor);
            SensorBackends.ForEach(b => b.bind_packet_engine(PacketEngine));
            PacketEngine.bind_protocol(Protocol);
            PacketEngine.BindThRX0(ThreadRX0);
            Protocol.bind_port(Port);
            Protocol.bind_packet_engine(PacketEngine);
            PacketEngine.bind_backends(SensorBackends);

            ThreadRX1.start();
            ThreadRX0.Start();
        }

        /// <summary>
        /// Adds or removes the handler on every backend, so one subscription receives DataReady
        /// from all of them.
        /// </summary>
        public event EventHandler<SensorDataEvent> DataReady
        {
            add{ foreach (var backend in SensorBackends)
                    { backend.DataReady += value;}
                }
            remove { foreach (var backend in SensorBackends)
                    {backend.DataReady -= value;}
            }
        }

        public void SuspendRX()
        {
            ThreadRX0.SuspendRX();
        }

        public void ResumeRX()
        {
            ThreadRX0.ResumeRX();
        }

        /// <summary>
        /// The disposed flag turns repeated calls into no-ops. The frontend is cleaned up first,
        /// then the backends in reverse order. After that ThreadRX0 is asked to stop and the ring
        /// is disabled, and the port closes only after ThreadRX0 has joined.
        /// </summary>
        public void destroy()
        {
            if (!disposed)
            {
                
                disposed = true;
                Sensor.Cleanup();
                foreach (var b in SensorBackends.Reverse())
                    b.Cleanup(this);

                ThreadRX0.BeginStop();
                Buffer.disable();//this signal will interrupt ResultRX stuck and cause ThreadRX1 to end
                ThreadRX0.join();
                Port.Close();
                ThreadRX1.join();   //wait for the thread to finish the loop and die normally
            }

        }
    }

}
