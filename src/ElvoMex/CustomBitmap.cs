/*
 * Pairs a rendered bitmap with the ratio value that page rendering returns alongside it.
 */
using System.Drawing;
public class CustomBitmap
{
    public Bitmap bitmap;
    public float ratio;
}
