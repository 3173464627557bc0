using System;
using System.IO;
using System.Threading;

using US.CloudServer;
using US.OpenServer;

namespace HelloObject
{
    public class TestObject : ISerializable
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Fields are read in the same order SerializeOut writes them: Id, Text, then DateTime. The
        /// two methods must change together.
        /// </summary>
        public void SerializeIn(BinaryReader br)
        {
            Id = br.ReadInt32();
            Text = br.ReadString();
            DateTime = br.ReadDateTime();
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(Id);
            bw.WriteString(Text);
            bw.Write(DateTime);
        }

        public override string ToString()
        {
            return string.Format("Id={0}, Text={1}", Id, Text);
        }
    }

    public class HelloObjectImplementation : ObjectImplementationBase
    {
        //You can generate a new Object ID from your account pages, however this already contains an ID you can use for testing.
        public const string OBJECT_ID = "6C8320BB9179463CBACD51764101CF61";

        //These are initialized to the default object ID.  These strings must match the HTML page name for the object
        private const string OBJECT_NAME = "Hello Object";
        private const string OBJECT_DESC = "A DotNetCloudServer Object that provides a sample method, variable and event which developers can remotely invoke, set, get, and " +
                               "subscribe. The complete sample can be found in the DotNetCloudServer SDK's Samples\\Objects\\HelloObject directory.  " +
                               "By default this is C:\\ZalbeTro\\DotNetCloudServer SDK\\Samples\\Objects\\HelloObject.";

        //Worker threads used to update the value and event variables.  Though it is not necessary to maintain a separate thread for each hosted object, it is recommended.
        private Thread eventThread, propertyThread;

        //The value of the "HelloVariable" variable
        private byte helloVariable;
        private decimal helloDecimalVariable;
        /// <summary>
        /// The sample items leave DateTime at its default value.
        /// </summary>
        private TestObject[] testObjects = new TestObject[] { new TestObject { Id=1, Text="Red" }, new TestObject { Id=2, Text="Blue" }, new TestObject { Id=3, Text="Black" } };
        private DateTime helloDateTimeVariable = DateTime.Now;
        private int[] intArray = new int[] { 1, 2, 3 };

        //The delegate and event for the hello event defined in the attached .vs.sllx, .info and Shared\HelloObject.cs files.
        public delegate void HelloEventDelegate(string value, byte helloVariable, int index);
        private HelloEventDelegate helloEvent;

        /// <summary>
        /// Constructor to indicate the object ID and name
        /// </summary>
        public HelloObjectImplementation() : base(OBJECT_ID, OBJECT_NAME, OBJECT_DESC)
        {
            //Example of creating a thread which will continuously fire an event
            propertyThread = new Thread(PropertyThread);
            eventThread = new Thread(EventThread);
        }

        /// <summary>
        /// Initializes the object instance.  
        /// This overload is called before the server begins publishing the object to the security and manager servers.
        /// </summary>
        /// <param name="server">A reference to the hosting server instance.</param>
        public override void Initialize(ObjectsServer server)
        {
            // The base is initialized before the workers start, because they log and fire
            // subscriptions through it.
            base.Initialize(server);

            // The threads are made once in the constructor. A Thread cannot be started twice, so
            // the IsAlive checks skip a repeated Initialize while the threads run. A thread that
            // has already finished would still throw here.
            if (!eventThread.IsAlive)
            {
                eventThread.Start();
            }

            if (!propertyThread.IsAlive)
            {
                propertyThread.Start();
            }
        }

        /// <summary>
        /// Implementation of a remote method
        /// </summary>
        /// <param name="sender">Sessions object of caller</param>
        /// <returns>A greeting containing the caller id and the passed value and index.</returns>
        [ObjectInterface]
        public string HelloMethod(object sender, string value, int index)
        {
            // The server passes the caller's session as sender. The reply includes the
            // authenticated user id of that session.
            SessionBase session = (SessionBase)sender;
            object id = session.AuthenticationProtocol.UserId;

            return string.Format("Hello World!!!  CallerId={0}  Value={1}  Index={2}", id, value, index);
        }

        [ObjectInterface]
        public TestObject[] GetTestObjects(object sender)
        {
            // This returns the live array itself, not a copy.
            return testObjects;
        }

        [ObjectInterface]
        public void SetTestObjects(object sender, TestObject[] testObjects)
        {
            // The caller's array replaces the current one as is. Each element is then logged
            // through ToString, which shows only Id and Text.
            this.testObjects = testObjects;

            Log(Level.Info, "SetTestObjects called");
            foreach (TestObject to in testObjects)
            {
                Log(Level.Info, "    " + to.ToString());
            }
        }

        [ObjectInterface]
        public void VoidTest(object sender)
        {
            Log(Level.Info, "VoidTest called");
        }

        /// <summary>
        /// Accessor to the value property
        /// </summary>
        [ObjectInterface]
        public byte HelloVariable
        {
            get { return helloVariable; }
            set
            {
                // The lock makes the compare-and-set and the notification one step, so two writers
                // cannot both see a change and fire out of order. Reads are not locked.
                lock (this)
                {
                    // Notifications fire only on a real change, so setting the same value again
                    // sends nothing to subscribers.
                    if (helloVariable != value)
                    {
                        helloVariable = value;
                        //This is the proper method to invoke after setting a value to trigger tasks assigned to "VariableChangedTaskId" 
                        //and event subscriptions to value changes.
                        FireVariableSubscriptions("HelloVariable", value);
                    }
                }
            }
        }

        [ObjectInterface]
        public decimal HelloDecimalVariable
        {
            get { return helloDecimalVariable; }
            set
            {
                lock (this)
                {
                    if (helloDecimalVariable != value)
                    {
                        helloDecimalVariable = value;
                        //This is the proper method to invoke after setting a value to trigger tasks assigned to "VariableChangedTaskId" 
                        //and event subscriptions to value changes.
                        FireVariableSubscriptions("HelloDecimalVariable", value);
                    }
                }
            }
        }

        [ObjectInterface]
        public DateTime HelloDateTimeVariable
        {
            get { return helloDateTimeVariable; }
            set
            {
                lock (this)
                {
                    if (helloDateTimeVariable != value)
                    {
                        helloDateTimeVariable = value;
                        //This is the proper method to invoke after setting a value to trigger tasks assigned to "VariableChangedTaskId" 
                        //and event subscriptions to value changes.
                        FireVariableSubscriptions("HelloDateTimeVariable", value);
                    }
                }
            }
        }

        [ObjectInterface]
        public int[] IntArray
        {
            get { return intArray; }
            set
            {
                Log(Level.Info, string.Format("IntArray set.  Value = {0}", string.Join(", ", value ?? new int[0])));
                lock (this)
                {
                    // This compares array references, not contents. A new array with the same
                    // elements still counts as a change, and changing elements of the current
                    // array in place fires nothing.
                    if (intArray != value)
                    {
                        intArray = value;
                        //This is the proper method to invoke after setting a value to trigger tasks assigned to "VariableChangedTaskId" 
                        //and event subscriptions to value changes.
                        FireVariableSubscriptions("IntArray", value);
                    }
                }
            }
        }

        /// <summary>
        /// Example of subscribable event.  Parameters must match <see cref="HelloEventDelegate" />
        /// </summary>
        [ObjectInterface]
        public event HelloEventDelegate HelloEvent 
        {
            add    
            {
                HelloEventDelegate onEvent;
                HelloEventDelegate newonEvent;
                
                // Lock-free add: snapshot the current delegate, build the combined one, and
                // publish it only if no other thread swapped the field in between; otherwise retry
                // with the fresh value. This keeps concurrent subscribers from overwriting each
                // other without taking a lock.
                do
                {
                    onEvent = helloEvent;
                    newonEvent = (HelloEventDelegate)Delegate.Combine(onEvent, value);
                } while (Interlocked.CompareExchange(ref helloEvent, newonEvent, onEvent) != onEvent);
            }
            remove
            {
                HelloEventDelegate onEvent;
                HelloEventDelegate newonEvent;
                // Same compare-and-swap retry as add. Removing a handler that is not in the list
                // leaves the delegate unchanged, so the loop still ends after one pass.
                do
                {
                    onEvent = helloEvent;
                    newonEvent = (HelloEventDelegate)Delegate.Remove(onEvent, value);
                } while (Interlocked.CompareExchange(ref helloEvent, newonEvent, onEvent) != onEvent);
            }
        }

        /// <summary>
        /// An event-worker thread.
        /// </summary>
        private void EventThread()
        {
            try
            {
                // Any exception ends the loop for good. It is logged once and no more events are
                // sent for this instance.
                int index = 0;
                //Continue in a loop to send out the event until the object has been closed
                while (!signalClose)
                {
                    //Example of firing event
                    string value = "Hello World!!!";
                    HelloEventDelegate onEvent = helloEvent;
                    if (onEvent != null)
                    {
                        onEvent(value, helloVariable, index);
                    }

                    //Example of firing subscriptions.  Parameter count and types must match "HelloEventDelegate" since "HelloEvent" was subscribed to it.
                    object[] values = new object[] { value, helloVariable, index };
                    FireEventSubscriptions("HelloEvent", values);

                    // The index counts ten-second ticks from when the thread starts. Subscribers
                    // can use gaps in it to spot missed events.
                    index++;

                    //Wait for 10 seconds
                    Thread.Sleep(10000);
                }
            }
            catch (Exception e)
            {
                Log(Level.Error, e.Message);
            }
        }

        /// <summary>
        /// A property-change worker thread.
        /// </summary>
        private void PropertyThread()
        {
            // As with the event thread, one exception stops the counter for the rest of the
            // object's life.
            try
            {
                while (!signalClose)
                {
                    // The byte wraps from 255 back to 0, because the increment goes through the
                    // setter. So subscribers get a change every second and the counter cycles
                    // every 256 seconds.
                    HelloVariable++;
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                Log(Level.Error, e.Message);
            }
        }
    }
}
