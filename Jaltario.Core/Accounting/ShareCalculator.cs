using Jaltario.Core.Domain;

namespace Jaltario.Core.Accounting;

/// <summary>Teacher-share arithmetic on whole Iraqi dinar amounts.</summary>
public static class ShareCalculator
{
    /// <summary>The teacher's share of a tuition price, fixed once at enrollment and never recomputed.</summary>
    public static long TeacherEntitlement(long price, long discount, decimal teacherPercent, CostBearer bearer)
    {
        // Every input is checked before any arithmetic, so an invalid enrollment throws and never
        // gets an entitlement.
        if (price < 0)
            throw new AccountingException("سعر المادة لا يمكن أن يكون سالباً.");
        if (discount < 0)
            throw new AccountingException("الخصم لا يمكن أن يكون سالباً.");
        if (discount > price)
            throw new AccountingException("الخصم أكبر من سعر المادة.");
        if (teacherPercent < 0 || teacherPercent > 100)
            throw new AccountingException("نسبة المدرس يجب أن تكون بين 0 و 100.");

        var net = price - discount;
        var teacherOfPrice = Percent(price, teacherPercent);
        // For price 100000, discount 10000 and 40%: Proportional gives 36000, Institute gives
        // 40000, Teacher gives 30000.
        return bearer switch
        {
            CostBearer.Proportional => Percent(net, teacherPercent),
            CostBearer.Institute when teacherOfPrice > net =>
                throw new AccountingException("الخصم أكبر من حصة المعهد، فلا يمكن أن يتحمله المعهد كاملاً."),
            CostBearer.Institute => teacherOfPrice,
            CostBearer.Teacher when discount > teacherOfPrice =>
                throw new AccountingException("الخصم أكبر من حصة المدرس، فلا يمكن أن يتحمله المدرس كاملاً."),
            CostBearer.Teacher => teacherOfPrice - discount,
            _ => throw new ArgumentOutOfRangeException(nameof(bearer))
        };
    }

    /// <summary>The teacher share of this payment, by delta allocation: cumulative credit after the payment minus everything credited before, so previous payments never change and credit always lands exactly on the entitlement after full payment.</summary>
    public static long ShareOfPayment(long entitlement, long netPrice, long paidBefore, long creditedBefore, long payment)
    {
        if (payment <= 0)
            throw new AccountingException("مبلغ الدفعة يجب أن يكون أكبر من صفر.");
        if (netPrice <= 0)
            throw new AccountingException("لا يوجد مبلغ مستحق على هذا الاشتراك.");
        if (paidBefore + payment > netPrice)
            throw new AccountingException("الدفعة أكبر من المبلغ المتبقي على الاشتراك.");

        // Example: entitlement 40000, net 100000, paid before 30000, credited 12000, payment 20000
        // gives 40000*50000/100000 = 20000, minus 12000 = 8000.
        return MulDivRound(entitlement, paidBefore + payment, netPrice) - creditedBefore;
    }

    /// <summary>A single amount's share at the enrollment's rate, without regard to earlier payments.</summary>
    public static long ShareAtRate(long entitlement, long netPrice, long payment)
    {
        if (payment <= 0)
            throw new AccountingException("مبلغ الدفعة يجب أن يكون أكبر من صفر.");
        // An enrollment with nothing due earns the teacher nothing, and this returns 0 instead of
        // dividing by zero.
        if (netPrice <= 0)
            return 0;
        return MulDivRound(entitlement, payment, netPrice);
    }

    /// <summary>How much of a refund is charged back to the teacher.</summary>
    public static long TeacherPortionOfRefund(long refund, long paid, long teacherCredited, CostBearer bearer)
    {
        if (refund < 0)
            throw new AccountingException("مبلغ الإرجاع لا يمكن أن يكون سالباً.");
        if (refund > paid)
            throw new AccountingException("مبلغ الإرجاع أكبر من المدفوع.");
        if (refund == 0)
            return 0;

        return bearer switch
        {
            CostBearer.Institute => 0,
            CostBearer.Teacher => refund,
            CostBearer.Proportional => MulDivRound(teacherCredited, refund, paid),
            _ => throw new ArgumentOutOfRangeException(nameof(bearer))
        };
    }

    /// <summary>Rounds half away from zero.</summary>
    public static long Percent(long amount, decimal percent)
        => (long)Math.Round(amount * percent / 100m, MidpointRounding.AwayFromZero);

    /// <summary>a*b/c rounded half up, done in BigInteger so the intermediate product can never overflow.</summary>
    public static long MulDivRound(long a, long b, long c)
    {
        if (c <= 0)
            throw new ArgumentOutOfRangeException(nameof(c));
        // Example: 10*1/3 is (20+3)/6 = 3, and 10*1/4 is (20+4)/8 = 3.
        return (long)((System.Numerics.BigInteger.Multiply(a, b) * 2 + c) / (System.Numerics.BigInteger.Multiply(c, 2)));
    }
}
