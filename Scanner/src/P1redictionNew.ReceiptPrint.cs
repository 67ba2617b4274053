/*
 * Prints the text held in epsonout as a narrow receipt page: a bold first line, then the remaining
 * lines in regular type stacked by measured height, then a centered closing word.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace Scanner
{
    public class P1redictionNew
    {
        /// <summary>
        /// Receipt text read by the page handler; it must be assigned before printing starts,
        /// because a null value makes the Split call throw.
        /// </summary>
        private static string epsonout;
        private static void PrintReceiptPage(object sender,PrintPageEventArgs e)
        {
            // Define fonts and brushes
            float marginLeft = 10;
            float marginTop = 5;
            // Every line is drawn and measured against this fixed width, so wrapped text is
            // counted in the height added to the cursor.
            float width = 270;
            float height = 0;

            Font headerFont = new Font("Arial",12, FontStyle.Bold);
            Font normalFont = new Font("Arial",10,FontStyle.Regular);
            SolidBrush textBrush = new SolidBrush(Color.Black);
            StringFormat textAlignCenter = new StringFormat { Alignment = StringAlignment.Center };
            StringFormat textAlignLeft = new StringFormat { Alignment = StringAlignment.Near };
            StringFormat textAlignRight = new StringFormat { Alignment = StringAlignment.Far };

                // Print receipt lines
                string message = "";
                string[] lines = epsonout.Split('\n');
                e.Graphics.DrawString(lines[0], headerFont, textBrush, new RectangleF(marginLeft, marginTop, width, height), textAlignLeft);
                marginTop += e.Graphics.MeasureString(lines[0], headerFont, (int)width, textAlignLeft).Height;
                for (int i = 1; i < lines.Length; i++)
                {
                    e.Graphics.DrawString(lines[i], normalFont, textBrush, new RectangleF(marginLeft, marginTop, width, height), textAlignLeft);
                    // Adding the measured height keeps lines from overlapping; a line that wraps
                    // onto two rows pushes the next line down by both rows.
                    marginTop += e.Graphics.MeasureString(lines[i], normalFont, (int)width, textAlignLeft).Height;
                }

                // Print end message
                message = "End";
                // Advancing before drawing leaves a gap of one line's height between the receipt
                // text and the closing word.
                marginTop += e.Graphics.MeasureString(message, normalFont).Height;
                e.Graphics.DrawString(message, normalFont, textBrush, new RectangleF(marginLeft, marginTop, width, height), textAlignCenter);
                marginTop += e.Graphics.MeasureString(message, normalFont).Height;

        }
    }
}
