namespace RaceDirector.Classes
{
    public struct FFBTelemetry
    {
        // FFB Telemetry
        public float SteeringTorque;      // Nm from wheel FFB
        public float SteeringWheelAngle;  // degrees
        
        // Car Dynamics  
        public float Speed;               // km/h
        public float RPM;                 // RPM
        public float YawRate;             // rad/s
        public float RumblePitch;         // %
        
        // Metadata
        public long Timestamp;
        public string SimName;
    }
}
