/*
 * Game messages: the node's start options, the tx packet the game's tags travel in, and the game
 * list handed to the game client.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using GalnoZo;
using midaRia;
using Xunit;

namespace JalveDor.Tests
{
    public class GameMessageTests
    {
        [Fact]
        public void StartArgumentJsonHoldsExactlyTheOptionsSet()
        {
            var argument = new LocusNode.StartArgument();
            argument.SetGame();
            argument.SetBootAddr("boot.local:30803");
            argument.SetRpcPort(9601);
            argument.SetDataPath("");

            JsonObject json = JsonNode.Parse(argument.ToJson()).AsObject();

            Assert.Equal(new[] { "BootAddr", "DataPath", "Game", "RpcPort" }, json.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal));
            Assert.True(json["Game"].GetValue<bool>());
            Assert.Equal("boot.local:30803", json["BootAddr"].GetValue<string>());
            Assert.Equal(9601, json["RpcPort"].GetValue<int>());
            Assert.Equal("", json["DataPath"].GetValue<string>());
        }

        [Fact]
        public void TxPacketDecodesBackToTypeAndText()
        {
            byte[] packet = GameManager.EncodeTxPacket(Encoding.UTF8.GetBytes("{\"room\":\"방\"}"), TagMsgType.room);
            byte[] decoded = GameManager.DecodeTxPacket(packet);

            Assert.Equal(TagMsgType.room, decoded[0]);
            Assert.Equal("{\"room\":\"방\"}", Encoding.UTF8.GetString(decoded, 1, decoded.Length - 1));
            // A packet still behind its tag does not decode.
            Assert.Null(GameManager.DecodeTxPacket(Encoding.UTF8.GetBytes("game").Concat(packet).ToArray()));
        }

        static GameManager.GameRoomInfo Room(string code, int state, uint networktime)
        {
            return new GameManager.GameRoomInfo(new JsonObject { ["code"] = code, ["state"] = state, ["networktime"] = networktime, ["room"] = "r" + networktime });
        }

        [Fact]
        public void GameListKeepsActiveRoomsOfTheCodeAndTheLastMaxNum()
        {
            var manager = new GameManager();
            // Newest first, the order SetMatchListBox leaves the list in.
            manager.m_ListViewInfo.AddRange(new[]
            {
                Room("BRISATRO", 1, 50), Room("WinDerby", 1, 40), Room("BRISATRO", 0, 30),
                Room("BRISATRO", 2, 20), Room("BRISATRO", 1, 10),
            });

            string[] Rooms(string json) => JsonNode.Parse(json).AsArray().Select(n => n["room"].GetValue<string>()).ToArray();

            Assert.Equal(new[] { "r50", "r20", "r10" }, Rooms(manager.GetGameListJson(80, "BRISATRO")));
            Assert.Equal(new[] { "r20", "r10" }, Rooms(manager.GetGameListJson(2, "BRISATRO")));
            Assert.Equal(new[] { "r50", "r40", "r20", "r10" }, Rooms(manager.GetGameListJson(80, null)));
            Assert.Equal(string.Empty, manager.GetGameListJson(80, "Fortress"));
        }
    }
}
