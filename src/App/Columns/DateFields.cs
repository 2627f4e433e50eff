/*
 * Plain mutable holder for a date's parts: year, month, day, weekday and hour as integers, with
 * the finer time parts and the offset as doubles.
 */
namespace App.Columns
{
    public sealed class DateFields
    {
        public int Year;

        public double DayFraction;

        public double Milliseconds;

        public int Month;

        public int Day;

        public int Hour;

        public double Minutes;

        public double Seconds;

        public double Offset;

        public int Weekday;
    }
}
