/*
 * Holds one attendance record from a device and fills the four insert parameters from it.
 * AssignParameters looks up the direction and the mapped device id through the shared Repository
 * and turns the user id into the card number with the mask. The command must already hold @io,
 * @dt, @deviceId and @cardNo, and a non-numeric user id throws.
 */
using System;
using System.Data.SqlClient;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Core.Entity
{
    public class AttendanceItem
    {
        public string SN;
        public string UserId;
        public string VerifyMode;
        public string AttendanceState;
        public DateTime Timepoint;

        public AttendanceItem(string sn, string userId, string verifyMode, string attendanceState, DateTime timepoint)
        {
            SN = sn;
            UserId = userId;
            VerifyMode = verifyMode;
            AttendanceState = attendanceState;
            Timepoint = timepoint;
        }

        public void AssignParameters(SqlCommand cmd, string cardMask)
        {
            var direction = Repository.Instance().GetDirection(this.AttendanceState, this.VerifyMode, this.SN);
            cmd.Parameters["@io"].Value = direction;
            cmd.Parameters["@dt"].Value = this.Timepoint;
            // Right(10) keeps the last ten characters of the mapped id; a shorter id is sent
            // whole.
            cmd.Parameters["@deviceId"].Value = Repository.Instance().GetDevice(this.SN).Right(10);
            var cardNo = DataTypeExtensions.MaskLongValue(this.UserId, cardMask);
            cmd.Parameters["@cardNo"].Value = cardNo;
        }
    }
}
