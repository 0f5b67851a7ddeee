/*
 * Lays out one day's Termin appointments as boxes for a calendar view.
 * CreateCalendarDayFromAppointments runs its three steps in order. First the longest appointments
 * are sorted to the front. Next each appointment goes into the first column where it overlaps
 * nothing. Only once the column count is final are widths and positions computed, with each box
 * widened over the following columns it fits into. An empty day has no boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class AppointmentBox
    {
        public Termin Appointment { get; set; }
        public Rectangle Bounds { get; set; }

        public AppointmentBox(Termin appointment)
        {
            Appointment = appointment;
        }
    }

    public class CalendarDay
    {
        private List<Termin> Appointments { get; set; }
        private List<List<Termin>> Columns { get; set; }
        public List<AppointmentBox> AppointmentBoxes { get; set; }
        private int RowHeight { get; set; }
        private int RowOffset { get; set; }

        /// <summary>
        /// Keeps the caller's list itself, which SortAppointments then reorders in place.
        /// </summary>
        private CalendarDay(List<Termin> appointments, int rowHeight, int rowOffset)
        {
            Appointments = appointments;
            Columns = new List<List<Termin>>();
            AppointmentBoxes = new List<AppointmentBox>();
            RowHeight = rowHeight;
            RowOffset = rowOffset;
        }

        private CalendarDay()
        {
            Appointments = new List<Termin>();
            Columns = new List<List<Termin>>();
            AppointmentBoxes = new List<AppointmentBox>();
        }

        public static CalendarDay CreateEmptyCalendarDay()
        {
            return new CalendarDay();
        }

        public static CalendarDay CreateCalendarDayFromAppointments(List<Termin> appointments, int rowHeight, int rowOffset)
        {
            var calendarDay = new CalendarDay(appointments, rowHeight, rowOffset);
            calendarDay.SortAppointments();
            calendarDay.FitAppointments();
            calendarDay.CalculateBounds();
            return calendarDay;
        }

        private void SortAppointments()
        {
            Appointments.Sort(
                delegate (Termin x, Termin y)
                {
                    // Sorts longer appointments first; the minute difference is cast to int, so
                    // durations less than a minute apart compare as equal.
                    return (int)((y.BisZeit - y.VonZeit).TotalMinutes - (x.BisZeit - x.VonZeit).TotalMinutes);
                }
            );
        }

        private void FitAppointments()
        {
            foreach (var appointment in Appointments)
            {
                FitAppointment(appointment);
            }
        }

        private void CalculateBounds()
        {
            for (var j = 0; j < Columns.Count; j++)
            {
                var column = Columns[j];
                for (var i = 0; i < column.Count; i++)
                {
                    var appointment = column[i];
                    var columnspan = 1;
                    // The span grows over consecutive columns to the right and stops at the first
                    // column holding an overlapping appointment; columns to the left are not
                    // checked.
                    for (var k = j + 1; k < Columns.Count; k++)
                    {
                        if (!DoesAppointmentFitInColumn(appointment, Columns[k]))
                        {
                            break;
                        }
                        columnspan++;
                    }

                    AddAppointmentBox(appointment, j, columnspan);
                }
            }
        }

        private void AddAppointmentBox(Termin appointment, int column, int columnspan)
        {
            // X and width are fractions of the day's width, and relativeX * (1 - width) gives back
            // left. For example, with 3 columns, column 1 and span 1, left is 1/3, width is 1/3
            // and relativeX is 0.5. A full width only occurs from column 0, so relativeX stays at
            // left (0) instead of dividing by zero.
            var relativeWidthUnit = (1.0 / Columns.Count);
            var width = columnspan * relativeWidthUnit;
            var left = column * relativeWidthUnit;
            double relativeX;
            if (width == 1.0)
            {
                relativeX = left;
            }
            else
            {
                relativeX = left / (1.0 - width);
            }

            // Y and height are absolute, one RowHeight per hour plus RowOffset: 08:30 to 10:00
            // with RowHeight 60 and RowOffset 0 gives y 510 and height 90.
            var y = appointment.VonZeit.TotalMinutes / 60.0 * RowHeight + RowOffset;
            var height = (appointment.BisZeit.TotalMinutes - appointment.VonZeit.TotalMinutes) / 60.0 * RowHeight;
            AppointmentBoxes.Add(new AppointmentBox(appointment)
            {
                Bounds = new Rectangle(relativeX, y, width, height)
            });
        }

        /// <summary>
        /// First fit in column order, so the longest appointment always lands in column 0; a new
        /// column is added only when every existing column has an overlap.
        /// </summary>
        private void FitAppointment(Termin appointment)
        {
            foreach (var column in Columns)
            {
                if (DoesAppointmentFitInColumn(appointment, column))
                {
                    column.Add(appointment);
                    return;
                }
            }
            Columns.Add(new List<Termin> { appointment });
        }

        /// <summary>
        /// An empty column accepts any appointment; what counts as an overlap is decided by
        /// Termin.Overlaps.
        /// </summary>
        private bool DoesAppointmentFitInColumn(Termin appointment, List<Termin> appointmentsInColumn)
        {
            foreach (var otherAppointment in appointmentsInColumn)
            {
                if (appointment.Overlaps(otherAppointment))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
