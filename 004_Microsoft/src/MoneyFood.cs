/*
 * Food whose consumption notifies the eater only when that animal is a Chicken.
 */
using UnityEngine;

public class MoneyFood : Food
{
    protected override void OnFoodEaten( Animal animal )
    {
        base.OnFoodEaten( animal );
        Chicken chicken = animal as Chicken;
        if( chicken )
        {
            chicken.OnMoneyEaten( this );
        }
    }
}
