/*
 * Tests the Hello Object directly and through ExampleHost.Run, sending everything the object's
 * ObjectsServer writes into one StringWriter and checking those lines by prefix. xUnit builds a
 * new instance of this class for each test, so every test gets its own writer and object, and
 * Dispose closes the object afterwards. The worker test depends on timing, using waits of a few
 * seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using HelloObject.Example;
using US.CloudServer;
using US.OpenServer;
using Xunit;

namespace HelloObject.Tests
{
    public class HelloObjectTests : IDisposable
    {
        /// <summary>
        /// ObjectsServer locks on this writer while writing, so Lines locks the same object to read
        /// a consistent snapshot while worker threads may still write.
        /// </summary>
        private StringWriter output = new StringWriter();
        private HelloObjectImplementation hello = new HelloObjectImplementation();

        public void Dispose()
        {
            // Close sets signalClose, so an object that a test initialized does not keep its
            // workers running after the test.
            hello.Close();
        }

        /// <summary>
        /// The lines the server has written so far that start with the prefix.
        /// </summary>
        private string[] Lines(string prefix)
        {
            lock (output)
            {
                // WriteLine ends each line with Environment.NewLine, so splitting on it gives
                // whole lines plus a trailing empty entry, which only the empty prefix matches.
                return output.ToString().Split(Environment.NewLine).Where(l => l.StartsWith(prefix)).ToArray();
            }
        }

        [Fact]
        public void HelloMethodGreetsTheSessionUser()
        {
            SessionBase session = new SessionBase();
            session.AuthenticationProtocol.UserId = "ann";

            Assert.Equal("Hello World!!!  CallerId=ann  Value=hi  Index=3", hello.HelloMethod(session, "hi", 3));
        }

        [Fact]
        public void TestObjectsAreReplacedAndLogged()
        {
            hello.Initialize(new ObjectsServer(output));
            // The three starting objects are compared through their ToString form.
            Assert.Equal(new[] { "Id=1, Text=Red", "Id=2, Text=Blue", "Id=3, Text=Black" }, hello.GetTestObjects(null).Select(t => t.ToString()));

            TestObject[] set = new TestObject[] { new TestObject { Id = 4, Text = "Green" } };
            hello.SetTestObjects(null, set);
            hello.VoidTest(null);

            // Same, not Equal: the getter is expected to hand back the very array that was set.
            Assert.Same(set, hello.GetTestObjects(null));
            // One header line, then one line per element indented by four spaces, then VoidTest's
            // own line, in call order.
            Assert.Equal(new[] { "[Info] SetTestObjects called", "[Info]     Id=4, Text=Green", "[Info] VoidTest called" }, Lines("[Info]"));
        }

        [Fact]
        public void TestObjectCrossesInBinaryForm()
        {
            // The extra 7 ticks fall below a second and the Kind is Local, so the test fails
            // unless both the full ticks and the Kind byte cross.
            DateTime when = new DateTime(2026, 12, 14, 6, 30, 15, DateTimeKind.Local).AddTicks(7);
            MemoryStream stream = new MemoryStream();
            new TestObject { Id = 7, Text = "Red", DateTime = when }.SerializeOut(new BinaryWriter(stream));
            // Text is left unset and expected back as "", as WriteString writes null as empty.
            new TestObject { Id = 8 }.SerializeOut(new BinaryWriter(stream));
            stream.Position = 0;
            BinaryReader br = new BinaryReader(stream);
            TestObject full = new TestObject();
            TestObject noText = new TestObject();
            full.SerializeIn(br);
            noText.SerializeIn(br);

            Assert.Equal(7, full.Id);
            Assert.Equal("Red", full.Text);
            Assert.Equal(when, full.DateTime);
            Assert.Equal(DateTimeKind.Local, full.DateTime.Kind);
            Assert.Equal(8, noText.Id);
            Assert.Equal("", noText.Text);
        }

        [Fact]
        public void VariablesPublishOnlyRealChanges()
        {
            hello.Initialize(new ObjectsServer(output));
            int[] array = new int[] { 4, 5 };
            // Each value is assigned twice; only the first assignment may publish a Variable line.
            for (int i = 0; i < 2; i++)
            {
                hello.HelloDecimalVariable = 2.5m;
                hello.HelloDateTimeVariable = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                hello.IntArray = array;
            }

            Assert.Equal(new[] { "[Variable] HelloDecimalVariable = 2.5" }, Lines("[Variable] HelloDecimalVariable"));
            Assert.Equal(new[] { "[Variable] HelloDateTimeVariable = \"2026-01-02T03:04:05Z\"" }, Lines("[Variable] HelloDateTimeVariable"));
            Assert.Equal(new[] { "[Variable] IntArray = [4,5]" }, Lines("[Variable] IntArray"));
            // The Info log line appears on both sets of the same array, though it publishes only
            // once.
            Assert.Equal(2, Lines("[Info] IntArray set.  Value = 4, 5").Length);

            hello.IntArray = null;
            Assert.Null(hello.IntArray);
        }

        [Fact]
        public void WorkersFireTheEventAndCountUntilClosed()
        {
            ManualResetEventSlim fired = new ManualResetEventSlim();
            string firedValue = null;
            int firedIndex = -1;
            // Only the first firing is recorded; IsSet makes later firings do nothing.
            hello.HelloEvent += (value, helloVariable, index) =>
            {
                if (!fired.IsSet)
                {
                    firedValue = value;
                    firedIndex = index;
                    fired.Set();
                }
            };

            hello.Initialize(new ObjectsServer(output));
            // Initialize runs twice, yet the test expects exactly one HelloEvent line.
            hello.Initialize(new ObjectsServer(output));
            Assert.True(fired.Wait(5000));
            Assert.Equal("Hello World!!!", firedValue);
            Assert.Equal(0, firedIndex);
            // Gives the counter time to publish at least two values.
            Thread.Sleep(2500);

            Assert.EndsWith(",0]", Assert.Single(Lines("[Event] HelloEvent [\"Hello World!!!\",")));
            string[] counted = Lines("[Variable] HelloVariable = ");
            Assert.True(counted.Length >= 2);
            // The published counts must run 1, 2, … n in order, with no gaps or repeats.
            Assert.Equal(Enumerable.Range(1, counted.Length).Select(n => "[Variable] HelloVariable = " + n), counted);

            hello.Close();
            // After Close, wait for the workers to stop, then check over a further 1.5 seconds
            // that the counter no longer changes.
            Thread.Sleep(1500);
            byte stopped = hello.HelloVariable;
            Thread.Sleep(1500);
            Assert.Equal(stopped, hello.HelloVariable);
        }

        [Fact]
        public void ExampleAnswersEachCallOnItsOwnLine()
        {
            // Covers a method with arguments, a property read with none, and an unknown name,
            // which both reflection lookups miss.
            ExampleHost.Run(new StringReader("HelloMethod [\"hi\", 3]\nGetTestObjects\nNoSuchMember\n"), output);

            string[] lines = Lines("");
            // Run signs the session in as Environment.UserName, and the string result is written
            // as quoted JSON.
            Assert.Contains(string.Format("\"Hello World!!!  CallerId={0}  Value=hi  Index=3\"", Environment.UserName), lines);
            Assert.Contains(lines, l => l.StartsWith("[{\"Id\":1,\"Text\":\"Red\","));
            Assert.Contains("Error: No remote member NoSuchMember with 0 arguments", lines);
        }
    }
}
