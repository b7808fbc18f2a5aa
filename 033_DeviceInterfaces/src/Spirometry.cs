/*
 * Keeps the individual spirometry efforts of a session and picks the best pre and post effort from
 * them. The best results are cached and recomputed lazily: each read of BestPreTest or
 * BestPostTest serializes the sorted test dates and redoes the selection only when those bytes
 * differ from the last snapshot. State and serialization also sort the list in place, and
 * serialization writes the count followed by each test's own binary.
 */
using BobsMethods;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DeviceInterfaces
{
    public abstract class Spirometry : Test
    {
        protected Spirometry() : base() { }
        /// <summary>
        /// The list is public and may be changed directly; the cache notices such changes only
        /// through the test dates.
        /// </summary>
        public List<SpirometryTest> SpirometryTests = new List<SpirometryTest>();
        /// <summary>
        /// A serialized version of the test dates since the last time <see cref="_UpdateTestProperties_GenerateTestDates"/> was called.
        /// </summary>
        /// <value>Defaults to a zero length array</value>
        /// <remarks>Intended for internal cache-checking.</remarks>
        private Byte[] _UpdateTestProperties_TestDates = new Byte[0];

        /// <summary>
        /// Sorts SpirometryTests in place as a side effect, then writes each TestDate's ticks, 8
        /// bytes per test, so the snapshot reflects both the dates and their order after sorting.
        /// </summary>
        private byte[] _UpdateTestProperties_GenerateTestDates()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                SpirometryTests.Sort();

                for (int testCountindex = 0; testCountindex < SpirometryTests.Count; testCountindex++)
                    writer.Write(SpirometryTests[testCountindex].TestDate.Ticks);
                return stream.ToArray();
            }
        }

        private Boolean _UpdateTestProperties_HasSpirometryTestsChanged()
        {
            Byte[] newTestDates = _UpdateTestProperties_GenerateTestDates();

            // The first call with zero tests compares two empty arrays, finds no change and leaves
            // both bests at their null defaults, which matches the empty result anyway.
            Boolean possibleChanges = !_UpdateTestProperties_TestDates.SequenceEqual(newTestDates);
            if (possibleChanges) _UpdateTestProperties_TestDates = newTestDates;
            return possibleChanges;
        }

        private static Boolean _UpdateTestProperties_IsPreTest(SpirometryTest test)
        {
            if (test == null)
                throw new ArgumentNullException("test");
            return test.Position == SpirometryTestPositionEnum.Pre;
        }
        private static Boolean _UpdateTestProperties_IsPostTest(SpirometryTest test)
        {
            if (test == null)
                throw new ArgumentNullException("test");
            return test.Position == SpirometryTestPositionEnum.Post;
        }
        /// <summary>
        /// Keeps the higher ComparisonValue; e.g. values 3 and 4 pick the test with 4 regardless of
        /// argument order.
        /// </summary>
        private static SpirometryTest _UpdateTestProperties_GetBetterTest(SpirometryTest lhs, SpirometryTest rhs)
        {
            if (lhs == null) 
                throw new ArgumentNullException("lhs");
            if (rhs == null)             
                throw new ArgumentNullException("rhs");

            // If ComparisonValue is tied, the later test wins; if the dates are tied too, lhs wins.
            if (lhs.ComparisonValue == rhs.ComparisonValue)
                return lhs.TestDate < rhs.TestDate ? rhs : lhs;
            return lhs.ComparisonValue < rhs.ComparisonValue ? rhs : lhs;
        }
        private SpirometryTest _BestPreTest = null, _BestPostTest = null;

        /// <summary>
        /// - If the test dates have not changed since the last call, nothing is modified.
        /// - Otherwise, it takes all tests whose position is <see cref="SpirometryTestPositionEnum.Pre"/>
        ///   and gets the pre-test max which it assigns to BestPreTest, setting BestPreTest to null if there were none. The same is then done with
        ///   <see cref="SpirometryTestPositionEnum.Post"/> and BestPostTest.
        /// </summary>
        private void UpdateTestProperties()
        {
            if (!_UpdateTestProperties_HasSpirometryTestsChanged())
                return;
            // FindAll keeps the sorted order, so Aggregate folds from the first test in that
            // order, and on full ties the earlier-folded test wins.
            List<SpirometryTest> preTestsOnly = SpirometryTests.FindAll(_UpdateTestProperties_IsPreTest);
            List<SpirometryTest> postTestsOnly = SpirometryTests.FindAll(_UpdateTestProperties_IsPostTest);

            // Pre tests
            if (preTestsOnly.Count == 0)
                _BestPreTest = null;
            else if (preTestsOnly.Count == 1)
                _BestPreTest = preTestsOnly[0];
            else
                _BestPreTest = preTestsOnly.Aggregate(_UpdateTestProperties_GetBetterTest);

            // Post tests
            if (postTestsOnly.Count == 0)
                _BestPostTest = null;
            else if (postTestsOnly.Count == 1)
                _BestPostTest = postTestsOnly[0];
            else
                _BestPostTest = postTestsOnly.Aggregate(_UpdateTestProperties_GetBetterTest);
        }

        public SpirometryTest BestPreTest
        {
            get {
                // Reading a best test can re-sort SpirometryTests and refresh both cached bests.
                UpdateTestProperties();
                return _BestPreTest;
            }
        }
        public SpirometryTest BestPostTest
        {
            get
            {
                UpdateTestProperties();
                return _BestPostTest;
            }
        }

        /// <summary>
        /// Virtual so subclasses can return their own test type; the new test is linked back to
        /// this session.
        /// </summary>
        public virtual SpirometryTest CreateSpirometryTest() { return new SpirometryTest() { Session = this }; }
        /// <summary>
        /// Creation goes through the virtual overload so subclass-specific tests populate
        /// themselves from the binary.
        /// </summary>
        public SpirometryTest CreateSpirometryTest(Byte[] binary)
        {
            SpirometryTest ret = CreateSpirometryTest();
            ret.PopulateFromBinary(binary);
            return ret;
        }

        public override StateEnum State
        {
            get
            {
                // Example: two tests and a "pdf" file but no post-test give LikelyNotDone; without
                // tests or without the file the state is NotDone.
                if (SpirometryTests.Count == 0 || !DataFiles.TryGetValue("pdf", out DataFile ignore)) return StateEnum.NotDone;
                return (BestPostTest == null) ? StateEnum.LikelyNotDone : StateEnum.Done;
            }
        }
        public override TestTypeEnum TestType { get { return TestTypeEnum.Spirometry; } }

        protected sealed override Byte[] ToBinary()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BlobWriter writer = new BlobWriter(0, stream, Encoding.UTF8, false))
                {
                    writer.Write(base.ToBinary());

                    // Sorting first makes the written test order match the sort order; the count
                    // goes as one byte ahead of the test blobs so a reader knows how many follow.
                    SpirometryTests.Sort();
                    writer.Write((Byte)SpirometryTests.Count);
                    for (int testCountindex = 0; testCountindex < SpirometryTests.Count; testCountindex++)
                        writer.Write(SpirometryTests[testCountindex].ToBinary());
                    return stream.ToArray();
                }
            }
        }
    }
}
