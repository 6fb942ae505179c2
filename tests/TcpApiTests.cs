using Newtonsoft.Json.Linq;
using Xunit;

namespace EVVETIA.Tests
{
    [Collection("receiver")]
    public class TcpApiTests
    {
        [Fact]
        public void StreamStartsAfterApiVersion01AndEachBadJsonLineGetsTheErrorReply()
        {
            Server.EnsureStreaming();
            using (Client reset = new Client())
            {
                reset.SetApiVersion(0, 0);
            }

            using (Client client = new Client())
            {
                Assert.True(client.Quiet(500));

                // Two lines in one write get a reply each.
                client.Send("not json\nnot json");
                Assert.Equal("{\"result_message\":\"Unknow Error\",\"result_code\":1}", client.Read().ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal("{\"result_message\":\"Unknow Error\",\"result_code\":1}", client.Read().ToString(Newtonsoft.Json.Formatting.None));
                Assert.True(client.Quiet(300));

                JObject reply = client.SetApiVersion(0, 1);
                Assert.Equal("{\"function\":\"set_api_version\",\"result_message\":\"ok\",\"result_code\":0}", reply.ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal("get_packets", (string)client.Read()["function"]);
            }
        }
    }
}
