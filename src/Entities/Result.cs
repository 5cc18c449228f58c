/*
 * Outcome of an operation: a validity flag, error messages starting as an empty list, and an
 * optional exception.
 */
using System;
using System.Collections.Generic;

namespace AccountancyBookingLibrary.Entities
{
    public class Result
    {
        public Result()
        {
            Errors = new List<string>();
        }

        public bool Valid { get; set; }

        public List<string> Errors { get; set; }

        public Exception Exception { get; set; }
    }
}
