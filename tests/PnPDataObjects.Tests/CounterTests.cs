/*
 * Checks the block-allocated id counter that an engine hands out per table and column. Values keep
 * rising across block boundaries, two engines on one database never share a value, and Seed and
 * Allocate move where the next block starts. Each test works on its own database from the shared
 * fixture and disconnects its engines at the end.
 */
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Xunit;

namespace PnPDataObjects.Tests
{
    // Block-allocated id counters
    [Collection("SqlServer")]
    public class CounterTests
    {
        SqlServerFixture m_server;

        public CounterTests(SqlServerFixture server)
        {
            m_server = server;
        }

        [Fact]
        public void CounterGivesIncreasingValuesAcrossBlocks()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            // GetCounter creates the counter table on first use, which is checked by the name from
            // CounterName. Later calls for the same table and column return the same instance.
            PnPCounter counter = engine.GetCounter("Pipe", "PnPID");
            Assert.True(engine.TableExists(PnPCounter.CounterName("Pipe", "PnPID")));
            Assert.Same(counter, engine.GetCounter("Pipe", "PnPID"));

            long previous = 0;
            // Running s_increment + 5 times makes the counter fetch at least one new block. The
            // strict rise is therefore checked across a block boundary and not only inside one
            // block.
            for (int i = 0; i < PnPCounter.s_increment + 5; i++)
            {
                long value = counter.NextValue;
                Assert.True(value > previous);
                previous = value;
            }
            engine.Disconnect();
        }

        [Fact]
        public void TwoEnginesNeverGetTheSameValue()
        {
            string name = m_server.NewName();
            PnPMsSQLDbEngine first = m_server.Connect(name);
            PnPMsSQLDbEngine second = new PnPMsSQLDbEngine();
            second.Connect(m_server.Params(name));
            PnPCounter one = first.GetCounter("Pipe", "PnPID");
            PnPCounter two = second.GetCounter("Pipe", "PnPID");

            HashSet<long> values = new HashSet<long>();
            // Interleaving the two engines over three blocks each makes each engine fetch fresh
            // blocks while the other still holds one. An overlap would show as HashSet.Add
            // returning false.
            for (int i = 0; i < 3 * PnPCounter.s_increment; i++)
            {
                Assert.True(values.Add(one.NextValue));
                Assert.True(values.Add(two.NextValue));
            }
            first.Disconnect();
            second.Disconnect();
        }

        [Fact]
        public void SeedAndAllocateMoveTheNextBlock()
        {
            string name = m_server.NewName();
            PnPMsSQLDbEngine first = m_server.Connect(name);
            PnPCounter counter = first.GetCounter("Pipe", "PnPID");

            counter.Seed(5000);
            // After Seed(5000) the first value handed out is one whole block past the seed, 5000 +
            // s_increment.
            Assert.Equal(5000 + PnPCounter.s_increment, counter.NextValue);

            long current = counter.NextValue;
            // Allocate(250) reserves values up to current + 250, so a second engine's first value
            // lies beyond that point.
            counter.Allocate(250);
            PnPMsSQLDbEngine second = new PnPMsSQLDbEngine();
            second.Connect(m_server.Params(name));
            Assert.True(second.GetCounter("Pipe", "PnPID").NextValue > current + 250);
            // the first engine goes on up to the allocated value
            Assert.Equal(current + 1, counter.NextValue);
            first.Disconnect();
            second.Disconnect();
        }
    }
}
