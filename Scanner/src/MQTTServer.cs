using System;
using MQTTnet.Server;

namespace Scanner
{
    //
    // MQTT server for streaming: an embedded broker; the program publishes the product and the results on the
    // BlueScan/... topics, retained, so a subscriber gets the last values when it subscribes.
    //
    class MQTTServer
    {
        public int port = 1883;
        private MqttServer server = null;

        public MQTTServer()
        {
        }

        public void StartServer()
        {
            try
            {
                server = new MqttServer();
                server.Start(port);
                Console.WriteLine("MQTT-Server started on port " + port.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("MQTT-Server: port " + port.ToString() + " in use by another program. " + ex.Message);
                server = null;
            }
        }

        public void StopServer()
        {
            if (server != null) server.Stop();
            server = null;
        }

        public void write(string topic, string value)
        {
            if (server != null) server.Publish(topic, value, true);
        }
    }
}
