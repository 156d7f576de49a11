using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NativeHost
{
    /// <summary>
    /// The small .NET class that the example host loads through xcorebridge by its own assembly
    /// path, and whose members it calls as the native host would.
    /// </summary>
    public class Counter
    {
        readonly Dictionary<int, string> _labels = new Dictionary<int, string>();

        public Counter()
        {
        }

        public Counter(int start)
        {
            Value = start;
        }

        /// <summary>
        /// Set by Start, the start-up hook that Mapper.Initialize runs.
        /// </summary>
        public static bool Started { get; set; }

        /// <summary>
        /// The input of the last Bridge.Dispatch to Receive.
        /// </summary>
        public static object Received { get; set; }

        public static string Unit { get; set; } = "steps";

        public int Value { get; set; }

        public bool Waited { get; private set; }

        public string this[int index]
        {
            get { return _labels.TryGetValue(index, out var label) ? label : ""; }
            set { _labels[index] = value; }
        }

        public event Action<int> Changed;

        public static void Start()
        {
            Started = true;
        }

        public static void Receive(object input)
        {
            Received = input;
        }

        public static double Half(double value)
        {
            return value / 2;
        }

        public int Add(int amount)
        {
            Value += amount;
            Changed?.Invoke(Value);
            return Value;
        }

        public bool IsEven()
        {
            return Value % 2 == 0;
        }

        public string Describe(string name)
        {
            return $"{name} is at {Value} {Unit}";
        }

        public void Reset()
        {
            Value = 0;
        }

        public Counter Copy()
        {
            return new Counter(Value);
        }

        public async Task<int> AddLater(int amount)
        {
            await Task.Delay(20);
            return Add(amount);
        }

        public async Task Wait(int milliseconds)
        {
            await Task.Delay(milliseconds);
            Waited = true;
        }
    }
}
