// Stand-in for the game's seasonal item groups: recipes and pieces unlocked between two dates of the year.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SeasonalItemGroup : ScriptableObject
{
    public int m_startMonth = 1;
    public int m_startDay = 1;
    public int m_endMonth = 1;
    public int m_endDay = 31;
    public List<string> m_recipes = new List<string>();
    public List<string> m_pieces = new List<string>();

    /// <summary>This year's window around today (a window over the new year ends in the next year).</summary>
    public DateTime GetStartDate()
    {
        DateTime now = DateTime.Now;
        DateTime start = new DateTime(now.Year, m_startMonth, m_startDay);
        return Wraps() && now < End(now.Year) ? start.AddYears(-1) : start;
    }

    public DateTime GetEndDate()
    {
        DateTime now = DateTime.Now;
        DateTime end = End(now.Year);
        return Wraps() && now >= end ? end.AddYears(1) : end;
    }

    public bool IsInSeason()
    {
        DateTime now = DateTime.Now;
        return now >= GetStartDate() && now < GetEndDate();
    }

    private bool Wraps() { return m_endMonth < m_startMonth; }
    private DateTime End(int year) { return new DateTime(year, m_endMonth, m_endDay).AddDays(1); }
}
