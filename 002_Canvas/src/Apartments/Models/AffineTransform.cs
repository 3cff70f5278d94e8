namespace Apartments.Models{internal struct AffineTransform{public double M11;public double M12;public double M21;public double M22;public double OffsetX;public double OffsetY;}}
