/*
 * Maps a date to the year its period starts in: a month below 8 of year Y gives Y-1, and month 9
 * gives Y.
 */
using Core;

namespace Advisor
{
	public static class PeriodMath
	{
		public static int ToPeriodIndex(CalendarDate date)
		{
			if (date.Month < 8)
			{
				return date.Year - 1;
			}
			return date.Year;
		}

		public static int ToPeriodIndexFromMeta(ProgressReporter clock)
		{
			return PeriodMath.ToPeriodIndex(clock.CurrentDate());
		}
	}
}
