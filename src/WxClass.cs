using System;

namespace P3DWX {

	//provides calcs for various weather elements
	public static class WxClass {

		//calc wind direction
		public static int WindDeg(double U, double V) {
			return Convert.ToInt32(57.29577951308232*Math.Atan2(U, V)+180);
		}
		//calc wind speed
		public static int Windkt(double U, double V) {
			return Convert.ToInt32(Math.Sqrt(U*U+V*V)*1.943844);
		}

		//calc relative humidity
		public static int Humidity(double T, double D) {
			// Calculate RH (RH stands for Relative Humidity)
			return (int)Math.Round(6.112*Math.Exp(17.62* D / (243.12 + D)) / (6.112 * Math.Exp(17.62*T / (243.12 + T))) * 100, 0);
		}
	}

}
