namespace RealAirglow
{
    /// <summary>
    /// A camera position relative to the body centre, in km, kept in doubles.
    /// </summary>
    public struct Double3
    {
        public double x, y, z;

        public Double3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
